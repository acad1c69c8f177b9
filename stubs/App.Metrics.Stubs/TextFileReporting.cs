// Stand-in for App.Metrics.Reporting.TextFile, which no registry serves here: writes the formatted
// snapshot to OutputPathAndFileName at each flush, appended or in place of the last one.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Builder;
using App.Metrics.Filters;
using App.Metrics.Formatters;
using App.Metrics.Formatters.Ascii;

namespace App.Metrics.Reporting.TextFile
{
    public class MetricsReportingFileOptions
    {
        public bool AppendMetricsToTextFile { get; set; }
        public string OutputPathAndFileName { get; set; }
        public TimeSpan FlushInterval { get; set; }
    }

    public class TextFileMetricsReporter : IReportMetrics
    {
        private readonly MetricsReportingFileOptions options;

        public TextFileMetricsReporter(MetricsReportingFileOptions options)
        {
            this.options = options;
            Formatter = new MetricsTextOutputFormatter();
            FlushInterval = options.FlushInterval;
        }

        public IFilterMetrics Filter { get; set; }
        public TimeSpan FlushInterval { get; set; }
        public IMetricsOutputFormatter Formatter { get; set; }

        public async Task<bool> FlushAsync(MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(options.OutputPathAndFileName));
            Directory.CreateDirectory(folder);
            using (var file = new FileStream(options.OutputPathAndFileName, options.AppendMetricsToTextFile ? FileMode.Append : FileMode.Create))
            {
                await Formatter.WriteAsync(file, metricsData, cancellationToken);
            }
            return true;
        }
    }

    public static class TextFileReportingExtensions
    {
        public static IMetricsBuilder ToTextFile(this IMetricsReportingBuilder builder, Action<MetricsReportingFileOptions> setupAction)
        {
            var options = new MetricsReportingFileOptions();
            setupAction(options);
            return builder.Using(new TextFileMetricsReporter(options));
        }
    }
}
