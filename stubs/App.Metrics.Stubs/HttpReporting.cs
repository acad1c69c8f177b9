// Stand-in for App.Metrics.Reporting.Http, which no registry serves here: POSTs the formatted
// snapshot to HttpSettings.RequestUri at each flush, and after FailuresBeforeBackoff failures in a
// row skips flushes for BackoffPeriod.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Builder;
using App.Metrics.Filters;
using App.Metrics.Formatters;
using App.Metrics.Formatters.Ascii;
using App.Metrics.Reporting;

namespace App.Metrics.Reporting.Http
{
    public class HttpPolicy
    {
        public TimeSpan BackoffPeriod { get; set; } = TimeSpan.FromSeconds(30);
        public int FailuresBeforeBackoff { get; set; } = 5;
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    }

    public class HttpSettings
    {
        public Uri RequestUri { get; set; }
    }

    public class MetricsReportingHttpOptions
    {
        public HttpSettings HttpSettings { get; set; } = new HttpSettings();
        public HttpPolicy HttpPolicy { get; set; } = new HttpPolicy();
        public TimeSpan FlushInterval { get; set; }
    }

    /// <summary>
    /// Sends the formatted snapshot with an HTTP POST, with the failure backoff of its HttpPolicy.
    /// </summary>
    public abstract class HttpPostReporter : IReportMetrics
    {
        private readonly HttpPolicy policy;
        private int failures;
        private DateTime backoffUntil = DateTime.MinValue;
        protected readonly HttpClient client;

        protected HttpPostReporter(HttpPolicy policy)
        {
            this.policy = policy;
            client = new HttpClient { Timeout = policy.Timeout };
        }

        public IFilterMetrics Filter { get; set; }
        public TimeSpan FlushInterval { get; set; }
        public IMetricsOutputFormatter Formatter { get; set; }

        protected abstract Uri WriteUri { get; }

        protected virtual Task<bool> BeforeWriteAsync(CancellationToken cancellationToken) => Task.FromResult(true);

        public async Task<bool> FlushAsync(MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            if (DateTime.UtcNow < backoffUntil)
                return false;
            try
            {
                var body = new MemoryStream();
                await Formatter.WriteAsync(body, metricsData, cancellationToken);
                var content = new ByteArrayContent(body.ToArray());
                content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                var ok = await BeforeWriteAsync(cancellationToken)
                         && (await client.PostAsync(WriteUri, content, cancellationToken)).IsSuccessStatusCode;
                return Count(ok);
            }
            catch (HttpRequestException)
            {
                return Count(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Count(false);
            }
        }

        private bool Count(bool ok)
        {
            failures = ok ? 0 : failures + 1;
            if (failures >= policy.FailuresBeforeBackoff)
            {
                backoffUntil = DateTime.UtcNow + policy.BackoffPeriod;
                failures = 0;
            }
            return ok;
        }
    }

    public class HttpMetricsReporter : HttpPostReporter
    {
        private readonly Uri uri;

        public HttpMetricsReporter(MetricsReportingHttpOptions options) : base(options.HttpPolicy)
        {
            uri = options.HttpSettings.RequestUri;
            Formatter = new MetricsTextOutputFormatter();
            FlushInterval = options.FlushInterval;
        }

        protected override Uri WriteUri => uri;
    }

    public static class HttpReportingExtensions
    {
        public static IMetricsBuilder OverHttp(this IMetricsReportingBuilder builder, Action<MetricsReportingHttpOptions> setupAction)
        {
            var options = new MetricsReportingHttpOptions();
            setupAction(options);
            return builder.Using(new HttpMetricsReporter(options));
        }
    }
}
