/*
 * Static factories for App.Metrics timer and meter options whose names are built from gate,
 * JSON-RPC method, cron or service names, so each combination is reported as its own metric.
 * Timers record both duration and rate in milliseconds and count requests, while meters count
 * calls.
 */
using App.Metrics;
using App.Metrics.Meter;
using App.Metrics.Timer;

namespace ZingySrv.core
{
    public static class ZingyAppMetrics
    {
        public static TimerOptions GetTimerMetrics(string gatename, string jrpcmethod)
        {
            // The name joins gate and method with a dot, e.g. gate orders and method get give
            // "Request Timer orders.get".
            var timerOptions = new TimerOptions
            {
                Name = "Request Timer " + gatename + "." + jrpcmethod,
                MeasurementUnit = Unit.Requests,
                DurationUnit = TimeUnit.Milliseconds,
                RateUnit = TimeUnit.Milliseconds
            };

            return timerOptions;
        }

        public static MeterOptions GetMeterJRPCStatus(string name, string jrpcmethod)
        {
            // Gives e.g. "JRPC Status [orders].[get]" for name orders and method get.
            var option = new MeterOptions
            {
                Name = "JRPC Status [" + name + "].[" + jrpcmethod + "]",
                MeasurementUnit = Unit.Calls
            };

            return option;
        }

        public static MeterOptions GetCronStatus(string name)
        {
            var option = new MeterOptions
            {
                Name = "Cron Status [" + name + "]",
                MeasurementUnit = Unit.Calls
            };

            return option;
        }

        public static MeterOptions GetServiceStatus(string name)
        {
            var option = new MeterOptions
            {
                Name = "Service Status [" + name + "] ",
                MeasurementUnit = Unit.Calls               
            };

            return option;
        }

        public static TimerOptions GetTimerService(string name, string servicetype)
        {
            // Service type comes first in the name, e.g. type cron and name sync give "Execute
            // Timer [cron].[sync]".
            var timerOptions = new TimerOptions
            {
                Name = "Execute Timer [" + servicetype + "].[" + name + "]",
                MeasurementUnit = Unit.Requests,
                DurationUnit = TimeUnit.Milliseconds,
                RateUnit = TimeUnit.Milliseconds
            };

            return timerOptions;
        }
    }
}
