/*
 * Checks that AppStreamMetricHandler writes each metric as a JSON message to the log4net logger
 * named "metricsLogger". For each test, an in-memory appender is attached to that logger and then
 * detached again. Emitted parses every captured event and keeps only those whose MetricName starts
 * with a prefix specific to the test, so other metrics written to the same logger do not disturb
 * the assertions. The class belongs to the AppStreamStaticState collection because the logger and
 * the handler's static client mode are shared by the whole process.
 */
using System;
using System.Linq;
using AppStream.Api.Http;
using AppStream.Log;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Program.Tests.AppStream
{
    [Collection(AppStreamStaticState.Name)]
    public class MetricHandlerTests : IDisposable
    {
        /// <summary>
        /// Collects every event the metrics logger emits while a test runs; Dispose removes it so
        /// appenders do not pile up across test instances.
        /// </summary>
        private readonly MemoryAppender _metrics = new MemoryAppender();
        private readonly Logger _metricsLogger;

        public MetricHandlerTests()
        {
            // Uses the same repository as the handler's assembly and the same logger name, so this
            // appender receives whatever the handler logs.
            _metricsLogger = (Logger)LogManager.GetLogger(typeof(AppStreamMetricHandler).Assembly, "metricsLogger").Logger;
            _metricsLogger.AddAppender(_metrics);
            _metricsLogger.Level = Level.All;
            // With level All and Configured set, log4net delivers events even when no
            // configuration file was loaded.
            _metricsLogger.Repository.Configured = true;
        }

        public void Dispose()
        {
            _metricsLogger.RemoveAppender(_metrics);
        }

        private JObject[] Emitted(string prefix)
        {
            // Every captured event must render as a JSON object, since JObject.Parse throws
            // otherwise; the ordinal prefix match drops metrics from other tests.
            return _metrics.GetEvents().Select(e => JObject.Parse(e.RenderedMessage))
                .Where(m => ((string)m["MetricName"]).StartsWith(prefix, StringComparison.Ordinal)).ToArray();
        }

        private static string Dimension(JObject metric, string name)
        {
            // Dimensions is an array of Name/Value objects; an absent name yields null, so the
            // equality assertions fail instead of throwing.
            return metric["Dimensions"].Where(d => (string)d["Name"] == name).Select(d => (string)d["Value"]).FirstOrDefault();
        }

        [Fact]
        public void EmitCount_WritesAMetricDatumWithItsDimensions()
        {
            AppStreamMetricHandler.SetClientMode(global::AppStream.Constants.ClientMode.Seamless);

            AppStreamMetricHandler.EmitCount("MetricHandlerTests.Launch", 2, AppStreamMetricHandler.AddDimension("Fleet", "fleet1"));

            var metric = Assert.Single(Emitted("MetricHandlerTests.Launch"));
            Assert.Equal(2.0, (double)metric["Value"]);
            Assert.Equal(60, (int)metric["StorageResolution"]);
            // Besides the Fleet dimension passed in, the handler adds ClientMode from
            // SetClientMode, ClientType, a GUID-shaped CID and a non-empty OsVersion.
            Assert.Equal("fleet1", Dimension(metric, "Fleet"));
            Assert.Equal("Seamless", Dimension(metric, "ClientMode"));
            Assert.Equal("Windows", Dimension(metric, "ClientType"));
            Assert.True(Guid.TryParse(Dimension(metric, "CID"), out _));
            Assert.False(string.IsNullOrEmpty(Dimension(metric, "OsVersion")));
        }

        // A failing call counts an error and the HTTP status it failed with.
        [Fact]
        public void Instrument_CountsErrorsAndTheHttpStatus()
        {
            Assert.Throws<HttpClientException>(() => AppStreamMetricHandler.Instrument<string>(
                () => throw new HttpClientException(503, "", "unavailable", null), "MetricHandlerTests.Call"));
            // A call that returns null still counts as a success and gives the contrast case.
            AppStreamMetricHandler.Instrument(() => null, "MetricHandlerTests.Other");

            // ToDictionary throws on a duplicate name, so each counter must appear once. Status
            // 503 is named by its HttpStatusCode member, ServiceUnavailable, and a failed call
            // writes no time metric.
            var failed = Emitted("MetricHandlerTests.Call").ToDictionary(m => (string)m["MetricName"], m => (double)m["Value"]);
            Assert.Equal(0, failed["MetricHandlerTests.Call.success"]);
            Assert.Equal(1, failed["MetricHandlerTests.Call.error"]);
            Assert.Equal(1, failed["MetricHandlerTests.Call.HttpStatusCode.ServiceUnavailable"]);
            Assert.False(failed.ContainsKey("MetricHandlerTests.Call.time"));
            var succeeded = Emitted("MetricHandlerTests.Other").Select(m => (string)m["MetricName"]);
            // A successful call writes all three metrics in this order: time, success, error.
            Assert.Equal(new[] { "MetricHandlerTests.Other.time", "MetricHandlerTests.Other.success", "MetricHandlerTests.Other.error" }, succeeded);
        }
    }
}
