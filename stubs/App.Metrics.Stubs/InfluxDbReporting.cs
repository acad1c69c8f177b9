// Stand-in for App.Metrics.Reporting.InfluxDB, which no registry serves here: reports to an
// InfluxDB 1.x HTTP API, CREATE DATABASE first when asked, then /write with the line protocol.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Builder;
using App.Metrics.Formatters;
using App.Metrics.Formatters.InfluxDB;
using App.Metrics.Reporting.Http;

namespace App.Metrics.Reporting.InfluxDB
{
    public class InfluxDbOptions
    {
        public Uri BaseUri { get; set; }
        public string Database { get; set; }
        public string Consistenency { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string RetentionPolicy { get; set; }
        public bool CreateDataBaseIfNotExists { get; set; }
    }

    public class MetricsReportingInfluxDbOptions
    {
        public InfluxDbOptions InfluxDb { get; set; } = new InfluxDbOptions();
        public HttpPolicy HttpPolicy { get; set; } = new HttpPolicy();
        public IMetricsOutputFormatter MetricsOutputFormatter { get; set; }
        public TimeSpan FlushInterval { get; set; }
    }

    public class InfluxDbMetricsReporter : HttpPostReporter
    {
        private readonly InfluxDbOptions influx;
        private bool databaseReady;

        public InfluxDbMetricsReporter(MetricsReportingInfluxDbOptions options) : base(options.HttpPolicy)
        {
            influx = options.InfluxDb;
            databaseReady = !influx.CreateDataBaseIfNotExists;
            Formatter = options.MetricsOutputFormatter ?? new MetricsInfluxDbLineProtocolOutputFormatter();
            FlushInterval = options.FlushInterval;
        }

        private string Query(string name, string value) =>
            string.IsNullOrEmpty(value) ? "" : "&" + name + "=" + Uri.EscapeDataString(value);

        private string Credentials => Query("u", influx.UserName) + Query("p", influx.Password);

        protected override Uri WriteUri => new Uri(influx.BaseUri, "write?db=" + Uri.EscapeDataString(influx.Database)
            + Query("rp", influx.RetentionPolicy) + Query("consistency", influx.Consistenency) + Credentials);

        protected override async Task<bool> BeforeWriteAsync(CancellationToken cancellationToken)
        {
            if (!databaseReady)
            {
                var uri = new Uri(influx.BaseUri, "query?q=" + Uri.EscapeDataString("CREATE DATABASE \"" + influx.Database + "\"") + Credentials);
                databaseReady = (await client.PostAsync(uri, new StringContent(""), cancellationToken)).IsSuccessStatusCode;
            }
            return databaseReady;
        }
    }

    public static class InfluxDbReportingExtensions
    {
        public static IMetricsBuilder ToInfluxDb(this IMetricsReportingBuilder builder, Action<MetricsReportingInfluxDbOptions> setupAction)
        {
            var options = new MetricsReportingInfluxDbOptions();
            setupAction(options);
            return builder.Using(new InfluxDbMetricsReporter(options));
        }
    }
}
