/*
 * Plain settings classes that Startup fills by binding the AppSetting configuration section, with
 * property names matching configuration keys. AppSetting is the root, holding solution metadata,
 * server and token settings, and the lists of gates and services; GlobalSetting mirrors the
 * top-level sections as a whole, keeping Serilog and MetricsOptions as raw JSON objects.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using System;
using System.Collections.Generic;

using brarorio.dsl.bin;

namespace ZingySrv
{
    public class Admin
    {
        public string password { get; set; }
    }


    public class Monitoring
    {
        public string provider { get; set; }
        public string host { get; set; }
        public string port { get; set; }
        public string channel { get; set; }
        public string brokername { get; set; }
        public string user { get; set; }
        public string password { get; set; }
    }

    public class Identityprovider
    {
        /// <summary>
        /// Escaped because default is a C# keyword; configuration still uses the key default, and
        /// Startup registers the provider factory only when this is true.
        /// </summary>
        public bool @default { get; set; }
        public string provider { get; set; }
        public string connectionString { get; set; }
    }

    public class Server
    {
        public string path { get; set; }
        public string identityPath { get; set; }
        public string poolsize { get; set; }

        /// <summary>
        /// File name of the bin container, resolved against the content root in Startup.
        /// </summary>
        public string bindata { get; set; }

        public Admin admin { get; set; }
        public Monitoring monitoring { get; set; }
        public Identityprovider identityprovider { get; set; }
    }

    public class Settings
    {
        public Server server { get; set; }
        [DefaultValue("")]
        public string issuer { get; set; }
        [DefaultValue("")]
        public string audience { get; set; }
        [DefaultValue("")]
        public string subject { get; set; }
        [DefaultValue("<secure-key>")]
        public string secureKey { get; set; }
        [DefaultValue(3600)]
        public int lifeTime { get; set; }
    }

    public class Gate
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Kept as a string here, unlike Service.enabled, which is a bool.
        /// </summary>
        public string enabled { get; set; }
        public string urlbin { get; set; }
    }

    public class Gates
    {
        /// <summary>
        /// Initialized to an empty list, so a Gates section with no entries yields no gates rather
        /// than a null list; Gates itself can still be null on AppSetting.
        /// </summary>
        public List<Gate> Gate { get; set; } = new List<Gate>();
    }

    public class Service
    {
        public string id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        /// <summary>
        /// every and cron are stored as raw strings; nothing here parses them.
        /// </summary>
        public string every { get; set; }
        public string cron { get; set; }
        public string type { get; set; }
        public bool enabled { get; set; }
        
        [DefaultValue(1)]
        public int poolsize { get; set; }
    }

    public class Services
    {
        public List<Service> Service { get; set; } = new List<Service>();
    }


    public class AppSetting
    {
        public string SolutionName { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }

        public Settings Settings { get; set; }


        public Gates Gates { get; set; }

        public Services Services { get; set; }
    }

    public class GlobalSetting
    {
        /// <summary>
        /// Held as raw JObject so these sections keep whatever shape they have without a typed
        /// model.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Serilog { get; set; } = new Newtonsoft.Json.Linq.JObject();
        public Newtonsoft.Json.Linq.JObject MetricsOptions { get; set; } = new Newtonsoft.Json.Linq.JObject();
        public AppSetting AppSetting { get; set; } = new AppSetting();
    }
}
