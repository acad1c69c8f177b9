using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;

namespace ZingySrv.Tests
{
    /// <summary>
    /// Starts ZingySrv in-process as Program builds it, in a new content root holding 008's
    /// appsettings.json and the test bin, with settings laid over them.
    /// </summary>
    public static class ServerHost
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "ZingySrv.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public static string NewContentRoot()
        {
            var root = Path.Combine(Path.GetTempPath(), "zingysrv-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.Copy(Path.Combine(RepoRoot, "008_ZingySrv", "appsettings.json"), Path.Combine(root, "appsettings.json"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "zingy.dat"), Path.Combine(root, "zingy.dat"));
            return root;
        }

        public static TestServer Start(string root, params string[] settings)
        {
            var values = new Dictionary<string, string>
            {
                ["AppSetting:Settings:server:bindata"] = "zingy.dat",
                ["AppSetting:Gates:Gate:0:id"] = "echo",
                ["AppSetting:Gates:Gate:0:name"] = "echo",
            };
            foreach (var setting in settings)
            {
                var pair = setting.Split('=', 2);
                values[pair[0]] = pair[1];
            }
            var builder = Program.CreateWebHostBuilder(new string[0])
                .UseContentRoot(root)
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(values));
            return new TestServer(builder);
        }
    }
}
