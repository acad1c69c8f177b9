using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZingySrv.Tests
{
    /// <summary>
    /// Starts ZingySrv in-process as Program builds it, in a new content root holding ZingySrv's
    /// appsettings.json and a test bin, with settings laid over them.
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

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A content root with the bin as zingy.dat, its service addresses taken from data/services.json.
        /// </summary>
        public static string NewContentRoot(string bin = "zingy.dat", string baseUrl = "http://127.0.0.1")
        {
            var root = Path.Combine(Path.GetTempPath(), "zingysrv-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.Copy(Path.Combine(RepoRoot, "src", "ZingySrv", "appsettings.json"), Path.Combine(root, "appsettings.json"));
            var services = TestServices.Settings;
            File.WriteAllText(Path.Combine(root, "zingy.dat"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", bin))
                .Replace("%MYSQL%", TestServices.MySql).Replace("%RABBIT%", (string)services["rabbitmq"])
                .Replace("%SMTP%", services["smtpHost"] + ":" + services["smtpPort"]).Replace("%BASEURL%", baseUrl));
            return root;
        }

        /// <summary>Settings that open a gate for each flow id.</summary>
        public static string[] Gates(params string[] ids)
        {
            return ids.SelectMany((id, i) => new[] { $"AppSetting:Gates:Gate:{i}:id={id}", $"AppSetting:Gates:Gate:{i}:name={id}" }).ToArray();
        }

        public static IWebHostBuilder Builder(string root, LogSink logs, string[] args, params string[] settings)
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
            return Program.CreateWebHostBuilder(args)
                .UseContentRoot(root)
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(values))
                .ConfigureLogging(logging => { if (logs != null) logging.AddProvider(logs); });
        }

        public static TestServer Start(string root, params string[] settings)
        {
            return new TestServer(Builder(root, null, new string[0], settings));
        }
    }

    /// <summary>Keeps what the server logs.</summary>
    public class LogSink : ILoggerProvider, ILogger
    {
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            Messages.Enqueue(logLevel + ": " + formatter(state, exception));
        }
        public void Dispose() { }
    }
}
