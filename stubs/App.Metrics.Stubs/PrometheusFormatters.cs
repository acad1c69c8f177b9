// Stand-in for App.Metrics.Formatters.Prometheus (3.x/4.x form), which no registry serves here:
// the Prometheus text exposition format, and length-delimited protobuf MetricFamily messages
// carrying the same families, written from an App.Metrics 3.2.0 snapshot.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App.Metrics.Formatters.Prometheus
{
    internal class PrometheusFamily
    {
        public string Name;
        public string Type;
        public List<KeyValuePair<MetricTags, double>> Samples = new List<KeyValuePair<MetricTags, double>>();

        /// <summary>
        /// One family per context, metric and field: a count is a counter, every other field a gauge.
        /// </summary>
        public static List<PrometheusFamily> From(MetricsDataValueSource data)
        {
            var families = new Dictionary<string, PrometheusFamily>();
            var ordered = new List<PrometheusFamily>();
            foreach (var row in MetricRow.From(data))
            {
                foreach (var field in row.Fields)
                {
                    var name = Sanitize(row.Context + "_" + row.Name + (field.Key == "value" ? "" : "_" + field.Key));
                    if (!families.TryGetValue(name, out var family))
                    {
                        var counter = field.Key == "count" || (row.Type == "counter" && field.Key == "value");
                        family = new PrometheusFamily { Name = name, Type = counter ? "counter" : "gauge" };
                        families[name] = family;
                        ordered.Add(family);
                    }
                    family.Samples.Add(new KeyValuePair<MetricTags, double>(row.Tags, field.Value));
                }
            }
            return ordered;
        }

        public static string Sanitize(string name)
        {
            var sb = new StringBuilder();
            foreach (var c in name.ToLowerInvariant())
                sb.Append((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' ? c : '_');
            if (sb.Length > 0 && char.IsDigit(sb[0])) sb.Insert(0, '_');
            return sb.ToString();
        }
    }

    public class MetricsPrometheusTextOutputFormatter : IMetricsOutputFormatter
    {
        public MetricsMediaTypeValue MediaType { get; } = new MetricsMediaTypeValue("text", "vnd.appmetrics.metrics.prometheus", "v1", "plain");

        public MetricFields MetricFields { get; set; }

        public async Task WriteAsync(Stream output, MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var sb = new StringBuilder();
            foreach (var family in PrometheusFamily.From(metricsData))
            {
                sb.Append("# HELP ").Append(family.Name).Append('\n');
                sb.Append("# TYPE ").Append(family.Name).Append(' ').Append(family.Type).Append('\n');
                foreach (var sample in family.Samples)
                {
                    sb.Append(family.Name);
                    if (sample.Key.Count > 0)
                        sb.Append('{').Append(string.Join(",", sample.Key.Keys.Select((k, i) =>
                            PrometheusFamily.Sanitize(k) + "=\"" + sample.Key.Values[i].Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\""))).Append('}');
                    sb.Append(' ').Append(sample.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            var bytes = Encoding.UTF8.GetBytes(sb.ToString());
            await output.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
    }

    public class MetricsPrometheusProtobufOutputFormatter : IMetricsOutputFormatter
    {
        public MetricsMediaTypeValue MediaType { get; } = new MetricsMediaTypeValue("application", "vnd.appmetrics.metrics.prometheus", "v1", "protobuf");

        public MetricFields MetricFields { get; set; }

        public async Task WriteAsync(Stream output, MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var stream = new MemoryStream();
            foreach (var family in PrometheusFamily.From(metricsData))
            {
                var message = new MemoryStream();
                WriteString(message, 1, family.Name);
                WriteString(message, 2, family.Name);
                WriteTag(message, 3, 0);
                WriteVarint(message, family.Type == "counter" ? 0UL : 1UL);
                foreach (var sample in family.Samples)
                {
                    var metric = new MemoryStream();
                    for (int i = 0; i < sample.Key.Count; i++)
                    {
                        var label = new MemoryStream();
                        WriteString(label, 1, PrometheusFamily.Sanitize(sample.Key.Keys[i]));
                        WriteString(label, 2, sample.Key.Values[i]);
                        WriteMessage(metric, 1, label);
                    }
                    // Metric.gauge is field 2 and Metric.counter field 3; each holds a double value as field 1.
                    var value = new MemoryStream();
                    WriteTag(value, 1, 1);
                    value.Write(System.BitConverter.GetBytes(sample.Value), 0, 8);
                    WriteMessage(metric, family.Type == "counter" ? 3 : 2, value);
                    WriteMessage(message, 4, metric);
                }
                WriteVarint(stream, (ulong)message.Length);
                message.WriteTo(stream);
            }
            stream.Position = 0;
            await stream.CopyToAsync(output, 81920, cancellationToken);
        }

        private static void WriteTag(Stream s, int field, int wireType) => WriteVarint(s, (ulong)((field << 3) | wireType));

        private static void WriteVarint(Stream s, ulong value)
        {
            while (value >= 0x80)
            {
                s.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            s.WriteByte((byte)value);
        }

        private static void WriteString(Stream s, int field, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteTag(s, field, 2);
            WriteVarint(s, (ulong)bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        private static void WriteMessage(Stream s, int field, MemoryStream message)
        {
            WriteTag(s, field, 2);
            WriteVarint(s, (ulong)message.Length);
            message.WriteTo(s);
        }
    }

    public static class PrometheusFormatterExtensions
    {
        public static IMetricsBuilder AsPrometheusPlainText(this IMetricsOutputFormattingBuilder builder)
        {
            return builder.Using(new MetricsPrometheusTextOutputFormatter());
        }

        public static IMetricsBuilder AsPrometheusProtobuf(this IMetricsOutputFormattingBuilder builder)
        {
            return builder.Using(new MetricsPrometheusProtobufOutputFormatter());
        }
    }
}
