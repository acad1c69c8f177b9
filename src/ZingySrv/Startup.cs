/*
 * Bootstraps the ASP.NET Core host: the constructor binds the AppSetting section, optionally
 * registers a database provider factory, loads plugins, reads the bin container and loads or
 * creates the persisted AppInfo. ConfigureServices registers the App.Metrics setup, MVC core and a
 * singleton IStartupInfo, which carries the shared bin container, AppInfo, settings and gates
 * dictionary to the hosted ManagerService. Configure then builds the pipeline in order: error
 * handling or forwarded headers and HSTS, one router per configured gate, the metrics endpoints,
 * MVC, and a terminal fallback page. ASP.NET Core runs the constructor, then ConfigureServices,
 * then Configure, and the gate dictionary is filled only in that last step.
 */
using App.Metrics;
using App.Metrics.AspNetCore;
using App.Metrics.AspNetCore.Endpoints;
using App.Metrics.Extensions.Collectors;
using App.Metrics.Formatters;
using App.Metrics.Formatters.Ascii;
using App.Metrics.Formatters.InfluxDB;
using App.Metrics.Formatters.Json;
using App.Metrics.Formatters.Prometheus;
using App.Metrics.Reporting.Console;
using App.Metrics.Reporting.Http;
using App.Metrics.Reporting.InfluxDB;
using App.Metrics.Reporting.TextFile;
using brarorio.dsl.bin;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ZingySrv.core;
using ZingySrv.core.services;
using ZingySrv.settings;

namespace ZingySrv
{

    public class Startup
    {
        /// <summary>
        /// Root configuration: the constructor binds its AppSetting section, while
        /// MetricsOptionsConfigure reads MetricsOptions keys from it directly by path.
        /// </summary>
        public IConfiguration AppConfiguration { get; set; }

        /// <summary>
        /// Starts as an empty instance so Bind has a target; sections absent from configuration
        /// leave its properties null, which is why ZingyGatesRouterBuilder checks Gates.
        /// </summary>
        public AppSetting appsetting = new AppSetting();

        /// <summary>
        /// Read once in the constructor, then passed to every gate handler and to StartupInfo.
        /// </summary>
        public BinContainer _appBin;
        public AppInfo appInfo;
        public ILogger _logger;
        /// <summary>
        /// Keyed by gate name and filled by ZingyGatesRouterBuilder during Configure, after
        /// ConfigureServices has already registered the factory that passes this dictionary object
        /// to StartupInfo.
        /// </summary>
        public Dictionary<string, ZingyGateHandler> gates = new Dictionary<string, ZingyGateHandler>();


        public Startup(IConfiguration config, IWebHostEnvironment env, ILogger<Startup> logger)
        {
            AppConfiguration = config;
            AppConfiguration.GetSection("AppSetting").Bind(appsetting);


            // Settings and server must be present in configuration to reach this point; only
            // identityprovider may be absent.
            var identity = appsetting.Settings.server.identityprovider;
            // The factory is registered under the provider's invariant name, and only when the
            // identity provider is marked as default.
            if (identity != null && identity.@default)
                System.Data.Common.DbProviderFactories.RegisterFactory(identity.provider, brarorio.srv.dbcommon.DBCommonProviderFactory.GetFactory(identity.provider));

            var plugins = Zingy.Plugins.Core.ZingyPluginsCore.GetPlugins("./Plugins");
            Zingy.Plugins.Core.ZingyPluginsCore.LoadPlugins(plugins);

            // The path is the content root joined with bindata, e.g. root /app and bindata
            // data.bin give /app/data.bin.
            _appBin = BinContainerInit(env.ContentRootPath + "/" + appsetting.Settings.server.bindata);
            _logger = logger;

            // The first start writes app.mni with a fresh AppInfo; later starts read it back, so
            // appInfo.id, used as the metrics id tag, stays the same across restarts.
            if (System.IO.File.Exists(env.ContentRootPath + "/app.mni"))
                appInfo = AppInfo.Deserialize(env.ContentRootPath + "/app.mni");
            else
            {
                appInfo = new AppInfo { appType = AppType.node };
                appInfo.SerializeAndSave(env.ContentRootPath + "/app.mni");
            }

        }

        public void ConfigureServices(IServiceCollection services)
        {

            // Kestrel and IIS reject synchronous request and response stream I/O by default; these
            // options allow it.
            services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options => { options.AllowSynchronousIO = true; });
            services.Configure<Microsoft.AspNetCore.Builder.IISServerOptions>(options => { options.AllowSynchronousIO = true; });

            services.AddRouting();


            // Reads appInfo.id for a global tag, so the constructor must already have set appInfo.
            MetricsOptionsConfigure(services);

            // Endpoint routing is turned off because app.UseMvc in Configure requires it.
            services.AddMvcCore(options => { options.EnableEndpointRouting = false; }).AddNewtonsoftJson().AddMetricsCore();


            services.AddLogging();

            
            services.AddSingleton(new ManagerServiceConfig { appSetting = appsetting });
            // As a singleton, the factory runs once on first resolve and hands over the field
            // values held at that time.
            services.AddSingleton<IStartupInfo>(sp =>
            {    
                return new StartupInfo { appBin = _appBin, appInfo = appInfo, appsetting = appsetting, gates = gates };
            });
            services.AddHostedService<ManagerService>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env, IMetricsRoot metrics)
        {
            
            var appname = appsetting.SolutionName;
            var path = env.ContentRootPath;

            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                // Rewrites the client IP and scheme from proxy headers before HSTS and the gate
                // routers see the request.
                app.UseForwardedHeaders(new ForwardedHeadersOptions
                {
                    ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto
                });
                app.UseHsts();
            }

            // Gate routers come first; a request matching no gate falls through to the metrics
            // endpoints, then MVC, then the fallback below.
            ZingyGatesRouterBuilder(app, _logger, metrics);

            app.UseMetricsAllEndpoints();

            app.UseMvc();

            // Terminal middleware: any request not handled earlier receives this HTML page.
            app.Run(async (context) =>
            {
                context.Response.Headers.Add("Charset", "utf-8");
                context.Response.Headers.Add("Encoding", "utf-8");
                context.Response.ContentType = "text/html";

                DateTime dt1;
                DateTime dt2 = DateTime.Now; dt2.AddMilliseconds(-dt2.Millisecond);

                dt1 = DateTime.Now; dt1.AddMilliseconds(-dt2.Millisecond);
                // With an empty PathBase and Path /x this yields "  => /x".
                var requestPath = string.Format(" {0} => {1}", context.Request.PathBase, context.Request.Path);
                await context.Response.WriteAsync("<p style='color:black;'>" + appname + "</p><br/><p>" +
                                                  appsetting.Description + "</p><br/><p>" +
                                                  requestPath + "</p>" +
                                                  string.Format("<p> {0} {1} {2} </p><p>{3}</p>",
                                        CompareDateTime(dt1, dt2),
                                        dt1, dt2,
                                        CultureInfo.CurrentCulture.Name));

            });
        }

        /// <summary>
        /// Pooling is set up before the container is stored and shared with gate handlers.
        /// </summary>
        private BinContainer BinContainerInit(string path)
        {
            var binContainer = BinContainer.Deserialize(path);
            binContainer.InitPooling();

            return binContainer;
        }


        /// <summary>
        /// Compares down to whole seconds and ignores milliseconds, e.g. 10:00:00.100 and
        /// 10:00:00.900 give true, while 10:00:00.900 and 10:00:01.000 give false.
        /// </summary>
        private bool CompareDateTime(DateTime dt, DateTime dt1)
        {
            return dt.Year == dt1.Year && dt.Month == dt1.Month && dt.Day == dt1.Day &&
                dt.Hour == dt1.Hour && dt.Minute == dt1.Minute && dt.Second == dt1.Second;
        }


        async Task HandleZingyRequest(HttpContext context)
        {
            RouteValueDictionary values = context.GetRouteData().Values;
            var key = values["controller"].ToString();

            if (gates.ContainsKey(key))
                await context.Response.WriteAsync("Hello Gate " + key + "!");
            else
                await context.Response.WriteAsync("Hello ASP.NET Core!");

        }


        private void ZingyGatesRouterBuilder(IApplicationBuilder app, ILogger logger, IMetricsRoot metrics)
        {
            // Clearing first means a repeated call rebuilds the dictionary instead of accumulating
            // entries.
            gates.Clear();
            // Without a Gates section no routers are added and the dictionary stays empty.
            if (appsetting.Gates == null) return;

            foreach (var gate in appsetting.Gates.Gate)
            {
                var zingyGate = new ZingyGateHandler(gate, _appBin, logger) { settings = appsetting.Settings, metrics = metrics };
                // A repeated gate name replaces the earlier dictionary entry, while each gate
                // still gets its own router below.
                gates[gate.name] = zingyGate;


                var routeHandler = new RouteHandler(zingyGate.Handle);
                var builder = new RouteBuilder(app, routeHandler);
                // The constraint makes the route match only a single path segment equal to the
                // gate name, e.g. /orders for a gate named orders.
                builder.MapRoute(gate.name, "{controller}", null, new { controller = gate.name });
                // Each gate becomes its own router middleware, in the order the gates are listed.
                app.UseRouter(builder.Build());
            }
        }

        private string GetSectionContent(IConfiguration configSection)
        {
            string node = "";
            foreach (var section in configSection.GetChildren())
            {
                node += "\"" + section.Key + "\":";
                if (section.Value == null)
                {
                    node += "{\n" + GetSectionContent(section) + "},\n";
                }
                else
                {
                    node += "\"" + section.Value + "\",\n";
                }
            }

            return node;
        }


        private void MetricsOptionsConfigure(IServiceCollection services)
        {
            var metrics = new MetricsBuilder()
            .Configuration.Configure(
                options =>
                {
                    options.DefaultContextLabel = appsetting.SolutionName;
                    options.GlobalTags.Add("id", appInfo.id);
                    options.GlobalTags.Add("version", appsetting.Version);

                    // bool.Parse throws on a missing or non-boolean value, which aborts startup;
                    // the same holds for the other Parse calls on MetricsOptions keys below.
                    options.Enabled = bool.Parse(AppConfiguration["MetricsOptions:Enabled"]);
                    options.ReportingEnabled = bool.Parse(AppConfiguration["MetricsOptions:ReportingEnabled"]);
                });


            var formatMetrics = AppConfiguration["MetricsOptions:FormatMetrics"];

            // Only the exact value Prometeus selects both Prometheus formatters; any other value,
            // or a missing key, falls back to plain text.
            switch (formatMetrics)
            {
                case "Json":
                    metrics.OutputMetrics.AsJson((Action<MetricsJsonOptions>)null);
                    break;
                case "Prometeus":
                    metrics.OutputMetrics.AsPrometheusPlainText();
                    metrics.OutputMetrics.AsPrometheusProtobuf();
                    break;
                default:
                    metrics.OutputMetrics.AsPlainText();
                    break;
            }
            // Targets other than Console, File, Http and InfluxDB, or a missing key, add no
            // reporter.
            switch (AppConfiguration["MetricsOptions:Reporting:Target"])
            {
                case "Console":
                    metrics.Report.ToConsole(
                        options =>
                        {
                            // Flushinterval is read in seconds, e.g. "10" flushes every 10
                            // seconds.
                            options.FlushInterval = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Flushinterval"]));
                        });
                    break;
                case "File":
                    metrics.Report.ToTextFile(
                        options =>
                        {
                            // appendfile decides whether each flush appends to the file at path.
                            options.AppendMetricsToTextFile = bool.Parse(AppConfiguration["MetricsOptions:Reporting:Settings:appendfile"]);
                            options.FlushInterval = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Flushinterval"]));
                            options.OutputPathAndFileName = AppConfiguration["MetricsOptions:Reporting:Settings:path"];
                        });
                    break;
                case "Http":
                    metrics.Report.OverHttp(options =>
                    {
                        options.HttpSettings.RequestUri = new Uri(AppConfiguration["MetricsOptions:Reporting:Settings:path"]);
                        // After five failed requests, reporting pauses for a 30-second backoff
                        // period.
                        options.HttpPolicy.BackoffPeriod = TimeSpan.FromSeconds(30);
                        options.HttpPolicy.FailuresBeforeBackoff = 5;
                        options.HttpPolicy.Timeout = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Timeout"]));
                        options.FlushInterval = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Flushinterval"]));
                    });
                    break;
                case "InfluxDB":
                    metrics.Report.ToInfluxDb(
                            options =>
                            {
                                options.InfluxDb.BaseUri = new Uri(AppConfiguration["MetricsOptions:Reporting:Settings:baseuri"]);
                                options.InfluxDb.Database = AppConfiguration["MetricsOptions:Reporting:Settings:dbname"];
                                // Consistency and retention policy are left null, so no value is
                                // configured for either.
                                options.InfluxDb.Consistenency = null;
                                options.InfluxDb.UserName = AppConfiguration["MetricsOptions:Reporting:Settings:user"];
                                options.InfluxDb.Password = AppConfiguration["MetricsOptions:Reporting:Settings:password"];
                                options.InfluxDb.RetentionPolicy = null;
                                options.InfluxDb.CreateDataBaseIfNotExists = bool.Parse(AppConfiguration["MetricsOptions:Reporting:Settings:createdb"]);
                                options.HttpPolicy.BackoffPeriod = TimeSpan.FromSeconds(30);
                                options.HttpPolicy.FailuresBeforeBackoff = 5;
                                options.HttpPolicy.Timeout = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Timeout"]));
                                options.MetricsOutputFormatter = new MetricsInfluxDbLineProtocolOutputFormatter();
                                options.FlushInterval = TimeSpan.FromSeconds(int.Parse(AppConfiguration["MetricsOptions:Reporting:Flushinterval"]));

                            });
                    break;
            }


            // Building comes after all formatter and reporter choices, since the built root holds
            // them.
            var metricsRoot = metrics.Build();
            services.AddMetrics(metricsRoot);
            // First succeeds here because the format switch above added both Prometheus formatters
            // for this same value.
            if (!string.IsNullOrEmpty(AppConfiguration["MetricsOptions:FormatMetrics"])
                         && AppConfiguration["MetricsOptions:FormatMetrics"].Equals("Prometeus"))
                services.AddMetricsEndpoints(options => // Default Metrics endpoints use the Protobuf format.
                {
                    options.MetricsTextEndpointOutputFormatter = metricsRoot.OutputMetricsFormatters
                    .OfType<MetricsPrometheusTextOutputFormatter>()
                    .First();

                    options.MetricsEndpointOutputFormatter = metricsRoot.OutputMetricsFormatters
                    .OfType<MetricsPrometheusProtobufOutputFormatter>()
                    .First();
                });
            else
                services.AddMetricsEndpoints();

            // The hosted service flushes the configured reporter at its interval; the collector
            // adds process and system metrics.
            services.AddMetricsReportingHostedService();  
            services.AddAppMetricsSystemMetricsCollector();
            
        }

    }
}
