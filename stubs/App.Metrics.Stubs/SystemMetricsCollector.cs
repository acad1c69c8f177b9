// Stand-in for App.Metrics.Extensions.Collectors, which no registry serves here: gauges of this
// process's memory, CPU time and thread count, refreshed periodically.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Gauge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace App.Metrics.Extensions.Collectors
{
    public class SystemUsageCollectorHostedService : BackgroundService
    {
        private static readonly GaugeOptions WorkingSet = new GaugeOptions { Context = "process", Name = "working_set", MeasurementUnit = Unit.Bytes };
        private static readonly GaugeOptions PrivateMemory = new GaugeOptions { Context = "process", Name = "private_memory", MeasurementUnit = Unit.Bytes };
        private static readonly GaugeOptions CpuTime = new GaugeOptions { Context = "process", Name = "cpu_time_seconds", MeasurementUnit = Unit.None };
        private static readonly GaugeOptions Threads = new GaugeOptions { Context = "process", Name = "threads", MeasurementUnit = Unit.Threads };

        private readonly IMetrics metrics;

        public TimeSpan CollectInterval { get; set; } = TimeSpan.FromSeconds(5);

        public SystemUsageCollectorHostedService(IMetrics metrics)
        {
            this.metrics = metrics;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                using (var process = Process.GetCurrentProcess())
                {
                    metrics.Measure.Gauge.SetValue(WorkingSet, process.WorkingSet64);
                    metrics.Measure.Gauge.SetValue(PrivateMemory, process.PrivateMemorySize64);
                    metrics.Measure.Gauge.SetValue(CpuTime, process.TotalProcessorTime.TotalSeconds);
                    metrics.Measure.Gauge.SetValue(Threads, process.Threads.Count);
                }
                try
                {
                    await Task.Delay(CollectInterval, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public static class SystemUsageCollectorExtensions
    {
        public static IServiceCollection AddAppMetricsSystemMetricsCollector(this IServiceCollection services)
        {
            return services.AddHostedService<SystemUsageCollectorHostedService>();
        }
    }
}
