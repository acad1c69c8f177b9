// Stand-in for App.Metrics.AspNetCore, App.Metrics.AspNetCore.Endpoints and App.Metrics.AspNetCore.Mvc,
// which no registry serves here: registers the metrics root and serves /metrics, /metrics-text,
// /env and /ping from App.Metrics 3.2.0's own snapshot and formatters.
using System;
using System.IO;
using System.Threading.Tasks;
using App.Metrics.AspNetCore.Endpoints;
using App.Metrics.Formatters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace App.Metrics.AspNetCore.Endpoints
{
    public class MetricEndpointsOptions
    {
        /// <summary>Formatter of /metrics-text; the metrics root's default one when null.</summary>
        public IMetricsOutputFormatter MetricsTextEndpointOutputFormatter { get; set; }

        /// <summary>Formatter of /metrics; the metrics root's default one when null.</summary>
        public IMetricsOutputFormatter MetricsEndpointOutputFormatter { get; set; }
    }
}

namespace App.Metrics.AspNetCore
{
    public static class MetricsAspNetCoreExtensions
    {
        public static IServiceCollection AddMetrics(this IServiceCollection services, IMetricsRoot metrics)
        {
            services.AddSingleton(metrics);
            services.AddSingleton<IMetrics>(metrics);
            return services;
        }

        public static IMvcCoreBuilder AddMetricsCore(this IMvcCoreBuilder builder)
        {
            return builder;
        }

        public static IServiceCollection AddMetricsEndpoints(this IServiceCollection services, Action<MetricEndpointsOptions> setupAction = null)
        {
            var options = new MetricEndpointsOptions();
            setupAction?.Invoke(options);
            services.AddSingleton(options);
            return services;
        }

        public static IApplicationBuilder UseMetricsAllEndpoints(this IApplicationBuilder app)
        {
            var metrics = app.ApplicationServices.GetRequiredService<IMetricsRoot>();
            var options = app.ApplicationServices.GetService<MetricEndpointsOptions>() ?? new MetricEndpointsOptions();

            app.Map("/metrics", a => a.Run(context => WriteMetrics(context, metrics, options.MetricsEndpointOutputFormatter)));
            app.Map("/metrics-text", a => a.Run(context => WriteMetrics(context, metrics, options.MetricsTextEndpointOutputFormatter)));
            app.Map("/env", a => a.Run(context =>
            {
                var formatter = metrics.DefaultOutputEnvFormatter;
                return Write(context, formatter.MediaType, body => formatter.WriteAsync(body, metrics.EnvironmentInfo, context.RequestAborted));
            }));
            app.Map("/ping", a => a.Run(context =>
            {
                context.Response.ContentType = "text/plain";
                return context.Response.WriteAsync("pong");
            }));
            return app;
        }

        private static Task WriteMetrics(HttpContext context, IMetricsRoot metrics, IMetricsOutputFormatter formatter)
        {
            formatter = formatter ?? metrics.DefaultOutputMetricsFormatter;
            return Write(context, formatter.MediaType, body => formatter.WriteAsync(body, metrics.Snapshot.Get(), context.RequestAborted));
        }

        /// <summary>
        /// The formatters write synchronously, so they write to memory and the response is sent asynchronously.
        /// </summary>
        private static async Task Write(HttpContext context, MetricsMediaTypeValue mediaType, Func<Stream, Task> write)
        {
            var body = new MemoryStream();
            await write(body);
            context.Response.ContentType = mediaType.ContentType;
            await context.Response.Body.WriteAsync(body.ToArray(), context.RequestAborted);
        }
    }
}
