/*
 * Builds CloudWatch metric data points and writes each one as a JSON line to the log4net logger
 * named metricsLogger; CloudWatch itself is never called here. Every public emit method ends in
 * one EmitMetric, which merges the caller's dimensions with region, client id, client mode and the
 * default dimensions fixed at construction. Instrument wraps a delegate and emits time, success
 * and error metrics around it, plus a status count when a web request fails. Region and client id
 * are read again from the injected store and provider on every emit.
 */
using Amazon.CloudWatch.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Amazon.CloudWatch;
using Amazon.Runtime;
using log4net;
using System.Diagnostics;
using WorkSpacesApps.Windows.Common.Store;
using WorkSpacesApps.Windows.Common.Settings;

namespace WorkSpacesApps.Windows.Common.Metric
{
    public class AppStreamMetricHandler : IAppStreamMetricHandler
    {
        /// <summary>
        /// Every datum is logged here at Info level, and the log4net configuration decides where
        /// those lines end up.
        /// </summary>
        private static readonly ILog _metricStore = LogManager.GetLogger("metricsLogger");

        private const string MetricsLoggerName = "metricsLogger";

        /// <summary>
        /// Passed as StorageResolution; in CloudWatch, 60 means standard one-minute resolution
        /// rather than high resolution.
        /// </summary>
        private const int DefaultStorageResolution = 60;

        private const string _clientMode = "None";

        private const string ClientIdDimensionName = "CID";

        private const string ClientTypeDimensionName = "ClientType";

        private const string OsVersionDimensionName = "OsVersion";

        private const string Windows = "Windows";

        private const string ClientVersionDimensionName = "ClientVersion";

        private const string RegionDimensionName = "Region";

        private const string UnknownRegionValue = "Unknown";

        private const string ClientTransportTypeDimension = "TransportType";

        private const string ClientModeDimensionName = "ClientMode";

        private const string InstallModeDimensionName = "InstallMode";

        private const string WebExceptionStatus = "WebExceptionStatus";

        private const string HttpStatusCode = "HttpStatusCode";

        private const string MetricSuccessSuffix = "success";

        private const string MetricErrorSuffix = "error";

        private const string MetricTimeSuffix = "time";

        private const char MetricSeparator = '.';

        private static readonly ILog _log = LogManager.GetLogger(typeof(AppStreamMetricHandler));

        /// <summary>
        /// Read once per process from the executing assembly's version, a four-part string such as
        /// 1.2.3.4.
        /// </summary>
        private static readonly string clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

        private readonly IUserPreferenceStore _userPreferenceStore;

        private readonly Settings.ISettingsProvider _settingsProvider;

        private readonly IClientIdProvider _clientIdProvider;

        /// <summary>
        /// Built once in the constructor, so OS version and install mode are captured then and
        /// appended to every datum, with the same Dimension objects shared by all datums.
        /// </summary>
        private readonly List<Dimension> DefaultDimensions;

        public AppStreamMetricHandler(ISettingsProvider settingsProvider, IUserPreferenceStore userPreferenceStore, IClientIdProvider clientIdProvider)
        {
            _settingsProvider = settingsProvider;
            _userPreferenceStore = userPreferenceStore;
            _clientIdProvider = clientIdProvider;

            DefaultDimensions = new List<Dimension>
            {
                new Dimension() {Name = ClientTypeDimensionName, Value = Windows},
                new Dimension() {Name = OsVersionDimensionName, Value = settingsProvider.GetOsVersion()},
                new Dimension() {Name = ClientVersionDimensionName, Value = clientVersion},
                new Dimension() {Name = InstallModeDimensionName, Value = settingsProvider.InstallMode.ToString()}
            };
        }

        /// <summary>
        /// Stamps the datum with the Count unit and the current UTC time.
        /// </summary>
        public void EmitCount(string metricName, double metricValue, List<Dimension> dimensions = null)
        {
            EmitMetric(metricName, metricValue, StandardUnit.Count, dimensions);
        }

        public void EmitTime(string metricName, double metricValue, StandardUnit unit, List<Dimension> dimensions = null)
        {
            EmitMetric(metricName, metricValue, unit, dimensions);
        }

        /// <summary>
        /// For callers that supply their own timestamp, such as an event that happened earlier; the
        /// other overloads use DateTime.UtcNow.
        /// </summary>
        public void EmitTime(string metricName, DateTime timeStamp, double metricValue, StandardUnit unit,
            List<Dimension> dimensions = null)
        {
            EmitMetric(metricName, timeStamp, metricValue, unit, dimensions);
        }

        private void EmitMetric(string metricName, double metricValue, StandardUnit unit, List<Dimension> dimensions)
        {
            EmitMetric(metricName, DateTime.UtcNow, metricValue, unit, dimensions);
        }

        /// <summary>
        /// Dimensions go in a fixed order: caller dimensions, Region, CID, ClientMode, then the
        /// defaults. Nothing is de-duplicated, so a caller that passes its own Region ends up with
        /// two Region entries.
        /// </summary>
        private void EmitMetric(string metricName, DateTime timeStamp, double metricValue, StandardUnit unit,
            List<Dimension> dimensions)
        {
            // A fresh list keeps the caller's list from being mutated by the AddDimension calls
            // below.
            var allDimensions = new List<Dimension>();
            // Add dynamic dimensions
            if (dimensions != null)
            {
                allDimensions.AddRange(dimensions);
            }

            string lastAccessedRegion = _userPreferenceStore.GetLastAccessedRegion();
            // A null or empty stored region is reported as Unknown, so this dimension always has a
            // value.
            allDimensions = AddDimension(RegionDimensionName, string.IsNullOrEmpty(lastAccessedRegion) ? UnknownRegionValue : lastAccessedRegion, allDimensions);

            string cid = _clientIdProvider.GetClientId();
            // AddDimension does no validation, so the client id is added even when it is null or
            // empty.
            allDimensions = AddDimension(ClientIdDimensionName, cid, allDimensions);

            // Adding dimensions which is constant across clients
            var keyValuePairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(ClientTransportTypeDimension, null),
                new KeyValuePair<string, string>(ClientModeDimensionName, _clientMode),
            };
            // AddDimensions drops pairs whose value is null or blank and logs a warning, so the
            // TransportType pair with its null value is not added and only ClientMode is.
            allDimensions = AddDimensions(keyValuePairs, allDimensions);

            // Add the default dimensions
            allDimensions.AddRange(DefaultDimensions);

            var metricDatum = new MetricDatum() 
            {
                MetricName = metricName,
                Unit = unit,
                Value = metricValue,
                Timestamp = timeStamp,
                Dimensions = allDimensions,
                StorageResolution = DefaultStorageResolution
            };

            // The datum is serialized with Newtonsoft.Json and logged as a single line.
            _metricStore.Info(JsonConvert.SerializeObject(metricDatum));
        }

        /// <summary>
        /// Times func with a Stopwatch. For functionName "Download", a success emits Download.time
        /// in milliseconds, Download.success = 1 and Download.error = 0. A failure emits
        /// Download.success = 0 and Download.error = 1 with no time metric, then rethrows the
        /// original exception with its stack intact.
        /// </summary>
        public T Instrument<T>(Func<T> func, string functionName, List<Dimension> dimensions = null)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            try
            {
                T result = func.Invoke();

                EmitTime(functionName + MetricSeparator + MetricTimeSuffix, (double)stopWatch.ElapsedMilliseconds, StandardUnit.Milliseconds, dimensions);
                EmitCount(functionName + MetricSeparator + MetricSuccessSuffix, 1.0D, dimensions);
                EmitCount(functionName + MetricSeparator + MetricErrorSuffix, 0.0D, dimensions);
                return result;
            }
            catch (Exception ex)
            {
                EmitCount(functionName + MetricSeparator + MetricSuccessSuffix, 0.0D, dimensions);
                EmitCount(functionName + MetricSeparator + MetricErrorSuffix, 1.0D, dimensions);

                // Only WebException failures get the extra status metric; any other exception
                // produces just the success and error pair.
                if (ex is System.Net.WebException we)
                {
                    EmitHttpStatusFromWebException(functionName, we);
                }

                throw;
            }
        }

        /// <summary>
        /// Emits one count named after the HTTP status when the response is an HttpWebResponse,
        /// e.g. Download.HttpStatusCode.NotFound, and otherwise after the WebException status, e.g.
        /// Download.WebExceptionStatus.Timeout. The caller's dimensions are not passed on.
        /// </summary>
        private void EmitHttpStatusFromWebException(string functionName, System.Net.WebException we)
        {
            try
            {
                var response = we.Response as System.Net.HttpWebResponse;
                var status = response?.StatusCode;
                string statusMetricSuffix = null;
                if (status != null)
                {
                    statusMetricSuffix = HttpStatusCode + MetricSeparator + status;
                }
                else
                {
                    statusMetricSuffix = WebExceptionStatus + MetricSeparator + we.Status;
                }

                EmitCount(functionName + MetricSeparator + statusMetricSuffix, 1.0D, dimensions: null);
            }
            catch (Exception emitException)
            {
                // Logged and swallowed, so Instrument can still rethrow the original exception.
                _log.Warn("Exception caught when emitting http status from web exception", emitException);
            }
        }

        /// <summary>
        /// Appends to the given list and returns it, or returns a new one-item list when it is
        /// null; neither name nor value is checked.
        /// </summary>
        public List<Dimension> AddDimension(string dimensionName, string dimensionValue, List<Dimension> dimensionList = null)
        {
            var dimension = new Dimension()
            {
                Name = dimensionName,
                Value = dimensionValue
            };

            if (dimensionList == null)
            {
                return new List<Dimension>() { dimension };
            }
            else
            {
                dimensionList.Add(dimension);
                return dimensionList;
            }
        }

        /// <summary>
        /// Skips, with a warning, any pair whose key or value is null or whitespace. Valid
        /// dimensions are appended to dimensionList, which is mutated and returned, or are returned
        /// as a new list when dimensionList is null.
        /// </summary>
        public List<Dimension> AddDimensions(List<KeyValuePair<string, string>> keyValuePairs, List<Dimension> dimensionList = null)
        {
            List<Dimension> newDimensions = new List<Dimension>();

            foreach (var kvp in keyValuePairs)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                {
                    _log.Warn("Trying to add dimension with null Name");
                    continue;
                }

                if (string.IsNullOrWhiteSpace(kvp.Value))
                {
                    _log.Warn("Trying to add dimension with null Value for name " + kvp.Key);
                    continue;
                }

                Dimension dimension = new Dimension()
                {
                    Name = kvp.Key,
                    Value = kvp.Value
                };

                newDimensions.Add(dimension);
            }


            // If there are no pre-existing Dimensions, simply return the ones we've created
            if (dimensionList == null)
            {
                return newDimensions;
            }

            // Otherwise, add the dimensions to the existing list and return that
            dimensionList.AddRange(newDimensions);

            return dimensionList;
        }
    }
}
