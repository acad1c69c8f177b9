// Stand-in for App.Metrics.Formatters.InfluxDB, which no registry serves here: writes an App.Metrics
// 3.2.0 snapshot in InfluxDB's line protocol, one line a metric, timestamps in nanoseconds.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App.Metrics.Formatters.InfluxDB
{
    public class MetricsInfluxDbLineProtocolOutputFormatter : IMetricsOutputFormatter
    {
        public MetricsMediaTypeValue MediaType { get; } = new MetricsMediaTypeValue("text", "vnd.appmetrics.metrics.influxdb", "v1", "plain");

        public MetricFields MetricFields { get; set; }

        public async Task WriteAsync(Stream output, MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var timestamp = (metricsData.Timestamp.ToUniversalTime() - DateTime.UnixEpoch).Ticks * 100;
            var sb = new StringBuilder();
            foreach (var row in MetricRow.From(metricsData))
            {
                sb.Append(Escape(row.Context + "." + row.Name, false));
                for (int i = 0; i < row.Tags.Count; i++)
                    sb.Append(',').Append(Escape(row.Tags.Keys[i], true)).Append('=').Append(Escape(row.Tags.Values[i], true));
                sb.Append(",mtype=").Append(row.Type).Append(' ');
                sb.Append(string.Join(",", row.Fields.Select(f => Escape(f.Key, true) + "=" + f.Value.ToString("R", CultureInfo.InvariantCulture))));
                sb.Append(' ').Append(timestamp).Append('\n');
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            await output.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }

        private static string Escape(string value, bool escapeEquals)
        {
            var s = (value ?? "").Replace("\\", "\\\\").Replace(",", "\\,").Replace(" ", "\\ ");
            return escapeEquals ? s.Replace("=", "\\=") : s;
        }
    }
}
