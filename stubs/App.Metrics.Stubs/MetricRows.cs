// Part of the stand-ins for App.Metrics' Prometheus and InfluxDB formatters: flattens an App.Metrics
// 3.2.0 snapshot into rows of named numeric fields that both formats write.
using System.Collections.Generic;

namespace App.Metrics.Formatters
{
    internal class MetricRow
    {
        public string Context;
        public string Name;
        public string Type;
        public MetricTags Tags;
        public List<KeyValuePair<string, double>> Fields = new List<KeyValuePair<string, double>>();

        public MetricRow Add(string field, double value)
        {
            Fields.Add(new KeyValuePair<string, double>(field, value));
            return this;
        }

        public static IEnumerable<MetricRow> From(MetricsDataValueSource data)
        {
            foreach (var context in data.Contexts)
            {
                foreach (var g in context.Gauges)
                    yield return Row(context, MetricName(g), "gauge", g.Tags).Add("value", g.Value);
                foreach (var c in context.Counters)
                    yield return Row(context, MetricName(c), "counter", c.Tags).Add("value", c.Value.Count);
                foreach (var m in context.Meters)
                {
                    yield return Meter(Row(context, MetricName(m), "meter", m.Tags), m.Value);
                    foreach (var item in m.Value.Items)
                        yield return Row(context, MetricName(m), "meter", MetricTags.Concat(m.Tags, new MetricTags("item", item.Item))).Add("count", item.Value.Count);
                }
                foreach (var h in context.Histograms)
                    yield return Histogram(Row(context, MetricName(h), "histogram", h.Tags), h.Value);
                foreach (var t in context.Timers)
                    yield return Histogram(Row(context, MetricName(t), "timer", t.Tags).Add("rate1m", t.Value.Rate.OneMinuteRate), t.Value.Histogram);
                foreach (var a in context.ApdexScores)
                    yield return Row(context, MetricName(a), "apdex", a.Tags).Add("score", a.Value.Score).Add("samples", a.Value.SampleSize)
                        .Add("satisfied", a.Value.Satisfied).Add("tolerating", a.Value.Tolerating).Add("frustrating", a.Value.Frustrating);
            }
        }

        /// <summary>The metric's name without the tags that a tagged metric's Name carries.</summary>
        private static string MetricName<T>(MetricValueSourceBase<T> source)
        {
            return source.IsMultidimensional ? source.MultidimensionalName : source.Name;
        }

        private static MetricRow Row(MetricsContextValueSource context, string name, string type, MetricTags tags)
        {
            return new MetricRow { Context = context.Context, Name = name, Type = type, Tags = tags };
        }

        private static MetricRow Meter(MetricRow row, Meter.MeterValue value)
        {
            return row.Add("count", value.Count).Add("rate1m", value.OneMinuteRate).Add("rate5m", value.FiveMinuteRate)
                .Add("rate15m", value.FifteenMinuteRate).Add("rate_mean", value.MeanRate);
        }

        private static MetricRow Histogram(MetricRow row, Histogram.HistogramValue value)
        {
            return row.Add("count", value.Count).Add("sum", value.Sum).Add("mean", value.Mean).Add("min", value.Min)
                .Add("max", value.Max).Add("median", value.Median).Add("p95", value.Percentile95).Add("p99", value.Percentile99);
        }
    }
}
