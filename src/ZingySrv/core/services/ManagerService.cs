using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics;
using brarorio.jsonrpc.dsl.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NCrontab;

namespace ZingySrv.core.services
{
    /// <summary>
    /// Runs each enabled service's flow (the bin's FlowSet entry keyed by the service's id) on its cron
    /// expression, or else every `every` seconds, poolsize runs at a time, until the host stops.
    /// </summary>
    public class ManagerService : BackgroundService
    {
        private readonly ManagerServiceConfig config;
        private readonly IStartupInfo startupInfo;
        private readonly IMetrics metrics;
        private readonly ILogger<ManagerService> logger;

        public ManagerService(ManagerServiceConfig config, IStartupInfo startupInfo, IMetrics metrics, ILogger<ManagerService> logger)
        {
            this.config = config;
            this.startupInfo = startupInfo;
            this.metrics = metrics;
            this.logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var services = config.appSetting.Services?.Service ?? new List<Service>();
            return Task.WhenAll(services.Where(s => s.enabled).Select(s => Schedule(s, stoppingToken)));
        }

        private async Task Schedule(Service service, CancellationToken stoppingToken)
        {
            var cron = string.IsNullOrEmpty(service.cron) ? null : CrontabSchedule.Parse(service.cron);
            var occurrence = DateTime.Now;
            while (!stoppingToken.IsCancellationRequested)
            {
                // The next occurrence after the one just run: a delay that wakes early must not run it twice.
                if (cron != null)
                    occurrence = cron.GetNextOccurrence(occurrence > DateTime.Now ? occurrence : DateTime.Now);
                var delay = cron == null
                    ? TimeSpan.FromSeconds(double.Parse(service.every))
                    : occurrence - DateTime.Now;
                try
                {
                    await Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (cron != null)
                    metrics.Measure.Meter.Mark(ZingyAppMetrics.GetCronStatus(service.name));
                var runs = Enumerable.Range(0, Math.Max(service.poolsize, 1)).Select(_ => Task.Run(() => Run(service, stoppingToken)));
                await Task.WhenAll(runs);
            }
        }

        private void Run(Service service, CancellationToken stoppingToken)
        {
            var appBin = startupInfo.appBin;
            var processId = Guid.NewGuid().ToString("D");
            var context = new DSLDataContext { cancelToken = stoppingToken, ProcessID = processId };
            context.SetLogger(logger);
            var watch = Stopwatch.StartNew();
            DSLBaseActivity flow = null;
            try
            {
                flow = appBin.Pop(service.id);
                flow.binContainer = appBin;
                flow.SetLogger(logger);
                flow.Measure = metrics.Measure;
                flow.ProcessId = processId;
                flow.Execute(context);
            }
            catch (Exception ex)
            {
                context.IsError = true;
                context.MessageError = ex.GetAllMessages();
            }
            finally
            {
                if (flow != null)
                    appBin.Push(service.id, flow);
                appBin.ResourcePush(processId);
            }
            metrics.Provider.Timer.Instance(ZingyAppMetrics.GetTimerService(service.name, service.type)).Record(watch.ElapsedMilliseconds, TimeUnit.Milliseconds);
            metrics.Measure.Meter.Mark(ZingyAppMetrics.GetServiceStatus(service.name), context.IsError ? "error" : "success");
            if (context.IsError)
                logger.LogError($"Service {service.name} failed: {context.MessageError}");
        }
    }
}
