// Stand-in for App.Metrics.AspNetCore.Hosting, which no registry serves here: flushes each
// reporter of the metrics root at its own FlushInterval while ReportingEnabled is true.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Reporting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace App.Metrics.AspNetCore
{
    public class MetricsReportingHostedService : BackgroundService
    {
        private readonly IMetricsRoot metrics;
        private readonly ILogger logger;

        public MetricsReportingHostedService(IMetricsRoot metrics, ILogger<MetricsReportingHostedService> logger)
        {
            this.metrics = metrics;
            this.logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!metrics.Options.ReportingEnabled)
                return Task.CompletedTask;
            return Task.WhenAll(metrics.Reporters.Select(reporter => RunReporter(reporter, stoppingToken)));
        }

        private async Task RunReporter(IReportMetrics reporter, CancellationToken stoppingToken)
        {
            var interval = reporter.FlushInterval > TimeSpan.Zero ? reporter.FlushInterval : TimeSpan.FromSeconds(10);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(interval, stoppingToken);
                    var snapshot = reporter.Filter == null ? metrics.Snapshot.Get() : metrics.Snapshot.Get(reporter.Filter);
                    await reporter.FlushAsync(snapshot, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Metrics reporter {Reporter} failed", reporter.GetType().Name);
                }
            }
        }
    }

    public static class MetricsReportingHostedServiceExtensions
    {
        public static IServiceCollection AddMetricsReportingHostedService(this IServiceCollection services)
        {
            return services.AddHostedService<MetricsReportingHostedService>();
        }
    }
}
