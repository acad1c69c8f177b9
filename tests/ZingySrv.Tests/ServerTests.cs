using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ZingySrv.Tests
{
    public class ServerTests
    {
        private static Task<HttpResponseMessage> Post(HttpClient client, string path, string body)
        {
            return client.PostAsync(path, new StringContent(body, Encoding.UTF8, "application/json"));
        }

        private static async Task WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
            Assert.True(done());
        }

        [Fact]
        public async Task GateCallRunsTheGatesFlowAndAnswersErrorsAsJsonRpc()
        {
            var root = ServerHost.NewContentRoot();
            using var server = ServerHost.Start(root);
            var client = server.CreateClient();

            var reply = await Post(client, "/echo", "{\"jsonrpc\":\"2.0\",\"method\":\"m\",\"params\":{\"a\":1},\"id\":1}");
            Assert.Equal("{\"jsonrpc\":\"2.0\",\"result\":{\"params\":{\"a\":1}},\"id\":\"1\"}", await reply.Content.ReadAsStringAsync());
            Assert.Equal("Bearer ", reply.Headers.GetValues("Authorization").Single());
            Assert.True(File.Exists(Path.Combine(root, "app.mni")));

            foreach (var body in new[] { "", "not json" })
            {
                var error = JObject.Parse(await (await Post(client, "/echo", body)).Content.ReadAsStringAsync());
                Assert.Equal("500", (string)error["error"]["code"]);
                Assert.False(string.IsNullOrEmpty((string)error["id"]));
                Assert.Null(error["result"]);
            }

            // The pooled flow keeps no state of the call before.
            var again = JObject.Parse(await (await Post(client, "/echo", "{\"method\":\"m\",\"params\":{\"b\":2},\"id\":2}")).Content.ReadAsStringAsync());
            Assert.Equal(JObject.Parse("{\"params\":{\"b\":2}}"), again["result"], JToken.EqualityComparer);
        }

        [Fact]
        public async Task OtherPathsAnswerTheInfoPage()
        {
            using var server = ServerHost.Start(ServerHost.NewContentRoot());
            var reply = await server.CreateClient().GetAsync("/some/page");
            Assert.Equal("text/html", reply.Content.Headers.ContentType.MediaType);
            var page = await reply.Content.ReadAsStringAsync();
            Assert.Contains("ZingySrv", page);
            Assert.Contains("/some/page", page);
        }

        [Theory]
        [InlineData("Json")]
        [InlineData("Prometeus")]
        [InlineData("plain")]
        public async Task MetricsEndpointsWriteGateMetricsInTheConfiguredFormat(string format)
        {
            using var server = ServerHost.Start(ServerHost.NewContentRoot(), "MetricsOptions:FormatMetrics=" + format);
            var client = server.CreateClient();
            await Post(client, "/echo", "{\"method\":\"m\",\"params\":{},\"id\":1}");

            var metrics = await client.GetByteArrayAsync("/metrics");
            var text = await client.GetStringAsync("/metrics-text");
            switch (format)
            {
                case "Json":
                    var json = JObject.Parse(text);
                    Assert.Contains(json.SelectTokens("$.contexts[*].timers[*].name"), n => ((string)n).StartsWith("Request Timer echo.m"));
                    Assert.Equal(json["contexts"].Count(), JObject.Parse(Encoding.UTF8.GetString(metrics))["contexts"].Count());
                    break;
                case "Prometeus":
                    Assert.Contains("# TYPE zingysrv_request_timer_echo_m_count counter", text);
                    Assert.Contains("zingysrv_jrpc_status__echo___m__count{", text);
                    // Length-delimited MetricFamily messages: a length, then field 1 (the name).
                    Assert.Equal(0x0A, metrics[metrics[0] < 0x80 ? 1 : 2]);
                    Assert.Contains("zingysrv_request_timer_echo_m_count", Encoding.UTF8.GetString(metrics));
                    break;
                default:
                    Assert.Contains("Request Timer echo.m", text);
                    Assert.Contains("Request Timer echo.m", Encoding.UTF8.GetString(metrics));
                    break;
            }
            Assert.Equal("pong", await client.GetStringAsync("/ping"));
            Assert.NotEmpty(await client.GetStringAsync("/env"));
        }

        [Fact]
        public async Task ReportingWritesTheMetricsToAFileAtEachFlush()
        {
            var root = ServerHost.NewContentRoot();
            var file = Path.Combine(root, "report", "metrics.txt");
            using var server = ServerHost.Start(root, "MetricsOptions:ReportingEnabled=true", "MetricsOptions:Reporting:Target=File",
                "MetricsOptions:Reporting:Flushinterval=1", "MetricsOptions:Reporting:Settings:path=" + file,
                "MetricsOptions:Reporting:Settings:appendfile=true");
            await Post(server.CreateClient(), "/echo", "{\"method\":\"m\",\"params\":{},\"id\":1}");

            await WaitFor(() => File.Exists(file) && File.ReadAllText(file).Contains("Request Timer echo.m"));
        }

        [Fact]
        public async Task ReportingToInfluxDbStoresTheGateCounts()
        {
            var influx = (string)TestServices.Settings["influxdb"];
            var db = "zingy" + Guid.NewGuid().ToString("N");
            using var server = ServerHost.Start(ServerHost.NewContentRoot(), "MetricsOptions:ReportingEnabled=true",
                "MetricsOptions:Reporting:Target=InfluxDB", "MetricsOptions:Reporting:Flushinterval=1",
                "MetricsOptions:Reporting:Settings:baseuri=" + influx, "MetricsOptions:Reporting:Settings:dbname=" + db);
            for (int i = 0; i < 3; i++)
                await Post(server.CreateClient(), "/echo", "{\"method\":\"m\",\"params\":{},\"id\":1}");

            using var client = new HttpClient { BaseAddress = new Uri(influx) };
            var query = "query?db=" + db + "&q=" + Uri.EscapeDataString("SELECT last(count) FROM \"ZingySrv.Request Timer echo.m\"");
            await WaitFor(() => (long?)JObject.Parse(client.GetStringAsync(query).Result).SelectToken("results[0].series[0].values[0][1]") == 3);
        }

        [Fact]
        public async Task EnabledServicesRunTheirFlowOnSchedule()
        {
            using var server = ServerHost.Start(ServerHost.NewContentRoot(),
                "AppSetting:Services:Service:0:id=tick", "AppSetting:Services:Service:0:name=tick",
                "AppSetting:Services:Service:0:every=1", "AppSetting:Services:Service:0:type=timer",
                "AppSetting:Services:Service:0:enabled=true", "AppSetting:Services:Service:0:poolsize=2",
                "AppSetting:Services:Service:1:id=echo", "AppSetting:Services:Service:1:name=off",
                "AppSetting:Services:Service:1:every=1", "AppSetting:Services:Service:1:enabled=false");
            var metrics = server.Services.GetRequiredService<IMetricsRoot>();
            Func<string, App.Metrics.Meter.MeterValueSource> status = name => metrics.Snapshot.Get().Contexts
                .SelectMany(c => c.Meters).FirstOrDefault(m => m.Name.StartsWith("Service Status [" + name + "]"));

            await WaitFor(() => status("tick")?.Value.Count >= 4);
            Assert.Equal(status("tick").Value.Count, status("tick").Value.Items.Single(i => i.Item == "success").Value.Count);
            Assert.Null(status("off"));
        }

        [Fact]
        public async Task SystemPingAnswersAndShutdownStopsTheHost()
        {
            using var server = ServerHost.Start(ServerHost.NewContentRoot());
            var client = server.CreateClient();
            var lifetime = server.Services.GetRequiredService<IHostApplicationLifetime>();

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/system/ping")).StatusCode);
            Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/system/shutdown")).StatusCode);
            await WaitFor(() => lifetime.ApplicationStopping.IsCancellationRequested);
        }

        [Fact]
        public async Task PluginFromThePluginsFolderRunsInTheBinAndShutdownEndsTheProcess()
        {
            var plugins = Path.Combine(Path.GetTempPath(), "zingysrv-plugins-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(plugins, "TestPlugin"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "TestPlugin.dll"), Path.Combine(plugins, "TestPlugin", "TestPlugin.dll"));
            Zingy.Plugins.Core.ZingyPluginsCore.LoadPlugins(Zingy.Plugins.Core.ZingyPluginsCore.GetPlugins(plugins));
            Assert.Equal("TestPlugin.PluginStep", Zingy.Plugins.Core.ZingyPluginsCore.GetType("PluginStep").FullName);

            // The program itself, run as its user runs it, in a folder with Plugins/TestPlugin/TestPlugin.dll.
            var node = ServerHost.NewContentRoot();
            var output = Path.GetDirectoryName(typeof(Startup).Assembly.Location).Replace(
                Path.Combine("tests", "ZingySrv.Tests"), Path.Combine("src", "ZingySrv"));
            foreach (var file in Directory.GetFiles(output))
                File.Copy(file, Path.Combine(node, Path.GetFileName(file)), true);
            Directory.Move(plugins, Path.Combine(node, "Plugins"));
            var url = "http://127.0.0.1:" + ServerHost.FreePort();
            var start = new ProcessStartInfo("dotnet", "ZingySrv.dll --urls " + url +
                " --AppSetting:Settings:server:bindata=zingy.dat --AppSetting:Gates:Gate:0:id=plugged --AppSetting:Gates:Gate:0:name=plugged")
            { WorkingDirectory = node, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri(url) };
                await WaitFor(() => { try { return client.GetAsync("/api/system/ping").Result.IsSuccessStatusCode; } catch { return false; } });
                var reply = JObject.Parse(await (await Post(client, "/plugged", "{\"method\":\"m\",\"id\":1}")).Content.ReadAsStringAsync());
                Assert.Equal("TestPlugin", (string)reply["result"]["plugin"]);

                await client.GetAsync("/api/system/shutdown");
                Assert.True(process.WaitForExit(10000));
            }
            finally
            {
                if (!process.HasExited) process.Kill();
            }
        }
    }
}
