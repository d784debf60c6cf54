/*
 * Builds CloudWatch MetricDatum records and writes each one as a line of JSON to the log4net
 * logger named "metricsLogger", rather than calling CloudWatch directly. EmitCount and both
 * EmitTime overloads all reach one EmitMetric, which uses the current UTC time unless given a
 * timestamp. It joins the caller's dimensions with Region, TransportType, ClientMode and a fixed
 * default set. Instrument wraps a call with timing, success and error counts, and per-status
 * counts for HTTP failures. The client mode is static state that SetClientMode sets and every emit
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics ;
using System.Net;
using Amazon.CloudWatch;
using Amazon.CloudWatch.Model;
using AppStream.Api.Http;
using AppStream.Model;
using Newtonsoft.Json;
using log4net;

namespace AppStream.Log
{
    /// <summary>
    /// Class to handle AppStream metrics that are sent to CloudWatch via Amazon CloudWatch agent.
    /// Metrics are logged into "metrics_log" that is separate from the nomal logs.
    /// The CloudWatch agent reads this logs and parses the metrics to send to CloudWatch account.
    /// </summary>
    public static class AppStreamMetricHandler
    {
        /// <summary>
        /// Log receives only serialized metrics; Logfile, the type-named logger, carries warnings
        /// about the handler itself.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("metricsLogger");
        private static readonly ILog Logfile = LogManager.GetLogger(typeof(AppStreamMetricHandler));
        private static readonly string clientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Built once, when the class is first used, so the client id, OS name and assembly version
        /// stay fixed for the life of the process; the list is appended to every metric.
        /// </summary>
        private static readonly List<Dimension> DefaultDimensions = new List<Dimension>()
        {
            new Dimension { Name = "CID", Value = AppStreamClientIdFactory.GetClientId() },
            new Dimension { Name = "ClientType", Value = "Windows" },
            new Dimension { Name = "OsVersion", Value = Utils.OsVersionInfo.GetVersionName() },
            new Dimension { Name = "ClientVersion", Value = clientVersion },
        };

        /// <summary>
        /// A StorageResolution of 60 stores the data at standard resolution; CloudWatch treats a
        /// value of 1 as high resolution.
        /// </summary>
        private const int DefaultStorageResolution = 60; //seconds
        /// <summary>
        /// Holds the enum name as a string, "None" until SetClientMode runs; only metrics emitted
        /// after a change carry the new mode.
        /// </summary>
        private static string _clientMode = Constants.ClientMode.None.ToString();

        public static void SetClientMode(Constants.ClientMode clientMode) {
            _clientMode = clientMode.ToString();
        }

        /// <summary>
        /// To Emit count metrics (metrics without units).
        /// If we want to set value for a time as a count for example to count status codes when calling other API, we should use this method
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="metricValue"></param>
        /// <param name="dimensions"></param>
        public static void EmitCount(string metricName, double metricValue = 1, List<Dimension> dimensions = null)
        {
            // The default value of 1 counts one occurrence; Instrument also emits explicit zeros
            // so that both success and error series get a data point on every call.
            EmitMetric(metricName, metricValue, StandardUnit.Count, dimensions);
        }

        /// <summary>
        /// To emit time metrics with unit. 
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="metricValue"></param>
        /// <param name="unit"></param>
        /// <param name="dimensions"></param>
        public static void EmitTime(string metricName, double metricValue, StandardUnit unit, List<Dimension> dimensions = null)
        {
            EmitMetric(metricName, metricValue, unit, dimensions);
        }

        /// <summary>
        /// To emit offline metrics  with unit. With timestamp that is sent by the client
        /// </summary>
        /// <param name="metricName"></param>
        /// <param name="timeStamp"></param>
        /// <param name="metricValue"></param>
        /// <param name="unit"></param>
        /// <param name="dimensions"></param>
        public static void EmitTime(string metricName, DateTime timeStamp, double metricValue, StandardUnit unit, List<Dimension> dimensions = null) {
            // The caller's timestamp is used as given, so metrics recorded earlier keep their
            // original time instead of the emit time.
            EmitMetric(metricName, timeStamp, metricValue, unit, dimensions);
        }
        private static void EmitMetric(string metricName, double metricValue, StandardUnit unit, List<Dimension> dimensions)
        {
            EmitMetric(metricName, DateTime.UtcNow, metricValue, unit, dimensions);
        } 

        private static void EmitMetric(string metricName, DateTime timeStamp, double metricValue, StandardUnit unit, List<Dimension> dimensions)
        {
            // A fresh list is needed because AddDimension and AddDimensions append in place;
            // copying keeps the caller's dimensions list unchanged.
            List<Dimension> extendedDimensions = new List<Dimension>();
            if (dimensions != null)
            {
                extendedDimensions.AddRange(dimensions);
            }
            // The Region comes from the catalog request when that has one, otherwise from the
            // streaming request once signed in; with neither, the metric has no Region dimension.
            if (AppStreamClientMetadataFactory.StartCatalogRequest?.Region != null)
            {
                extendedDimensions = AddDimension("Region", AppStreamClientMetadataFactory.StartCatalogRequest.Region, extendedDimensions);
            } else if (AppStreamClientMetadataFactory.SignedIn) {
                extendedDimensions = AddDimension("Region", AppStreamClientMetadataFactory.StartStreamingRequest.Region, extendedDimensions);
            }

            // AddDimensions drops blank entries with a warning, so a null TransportType leaves
            // only ClientMode added, for example.
            extendedDimensions = AddDimensions(
                new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(
                        "TransportType",
                        AppStreamClientMetadataFactory.TransportType),
                    new KeyValuePair<string, string>(
                        "ClientMode",
                        _clientMode)
                }, 
                extendedDimensions);
            // The defaults go last and names are not deduplicated, so a caller dimension named,
            // say, "CID" appears twice on the metric.
            extendedDimensions.AddRange(DefaultDimensions);

            MetricDatum metric = new MetricDatum
            {
                MetricName = metricName,
                Unit = unit,
                Value = metricValue,
                Timestamp = timeStamp,
                Dimensions = extendedDimensions,
                StorageResolution = DefaultStorageResolution
            };
            Log.Info(JsonConvert.SerializeObject(metric));
        }

        /// <summary>
        /// To Instrument method for times spent in API
        /// </summary>
        /// <param name="func"></param>
        /// <param name="functionName"></param>
        /// <param name="dimensions"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T Instrument<T>(Func<T> func, string functionName, List<Dimension> dimensions=null)
        {
            // The stopwatch starts just before the call, so the time metric measures only func; it
            // is emitted only when func returns normally.
            var sw = Stopwatch.StartNew();
            try
            {
                var val = func.Invoke();
                // Metric names are functionName joined by a dot to the suffix constants, giving
                // three series per instrumented function.
                EmitTime(functionName + "." + Constants.MetricTimeSuffix, sw.ElapsedMilliseconds, StandardUnit.Milliseconds, dimensions);
                EmitCount(functionName + "." + Constants.MetricSuccessSuffix, 1, dimensions);
                EmitCount(functionName + "." + Constants.MetricErrorSuffix, 0, dimensions);
                return val;
            }
            catch (Exception e)
            {
                // On failure no time metric is written; success is reported as 0 and error as 1,
                // mirroring the success path.
                EmitCount(functionName + "." + Constants.MetricSuccessSuffix, 0, dimensions);
                EmitCount(functionName + "." + Constants.MetricErrorSuffix, 1, dimensions);
                // Only these two exception types get an extra per-status count; any other
                // exception produces just the success and error counters.
                if (e is WebException webException)
                {
                    EmitHttpStatusFromWebException(functionName, webException);
                }
                else if (e is HttpClientException httpClientException)
                {
                    EmitHttpStatusFromHttpClientException(functionName, httpClientException);
                }
                // A bare throw rethrows the original exception with its stack trace intact, after
                // the metrics are written.
                throw;
            }
        }
        /// <summary>
        /// Lets callers pass a Func&lt;object&gt; without naming the type argument; it behaves the
        /// same as the generic overload.
        /// </summary>
        public static object Instrument(Func<object> func, string functionName, List<Dimension> dimensions = null)
            => Instrument<object>(func, functionName, dimensions);

        private static void EmitHttpStatusFromHttpClientException(string functionName, HttpClientException ex)
        {
            try
            {
                // The status count carries only the automatic dimensions, not the caller's; the
                // empty catch keeps a metric failure from replacing the exception that Instrument
                // is about to rethrow.
                EmitCount(functionName + "." + GetHttpStatus(ex), 1);
            }
            catch (Exception)
            {
                //ignore
            }
        }
        internal static string GetHttpStatus(HttpClientException ex)
        {
            string value;
            // A nonzero StatusCode is cast to HttpStatusCode, so 404 gives
            // "HttpStatusCode.NotFound", while a code with no enum name, such as 499, prints as
            // its number.
            if (ex.StatusCode != 0)
            {
                value = $"HttpStatusCode.{(HttpStatusCode)ex.StatusCode}";
            }
            else
            {
                // With no HTTP status and no WebExceptionStatus, the suffix falls back to
                // "WebExceptionStatus.TransportFailure".
                string statusOrTransportFailure = ex.WebExceptionStatus?.ToString() ?? "TransportFailure";
                value = $"WebExceptionStatus.{statusOrTransportFailure}";
            }
            return value;
        }
        private static void EmitHttpStatusFromWebException(string functionName, WebException we)
        {
            try
            {
                // A status exists only when the server sent an HTTP response; a missing or
                // non-HTTP response makes the as-cast yield null.
                var status = (we.Response as HttpWebResponse)?.StatusCode;
                string value;
                if (status != null)
                {
                    value = "HttpStatusCode" + "." + status.ToString();
                }
                else
                {
                    // For a failure with no response, the name uses the WebException's status, for
                    // example "WebExceptionStatus.Timeout".
                    value = "WebExceptionStatus" + "." + we.Status.ToString();
                }

                EmitCount(functionName + "." + value, 1);
            }
            catch (Exception)
            {
                //ignore
            }
        }
        /// <summary>
        /// To Add single dimension to dimension list
        /// </summary>
        /// <param name="dimensionName"></param>
        /// <param name="dimensionValue"></param>
        /// <param name="dimensionList"></param>
        /// <returns></returns>
        public static List<Dimension> AddDimension(string dimensionName, string dimensionValue,
            List<Dimension> dimensionList = null)
        {
            // Unlike AddDimensions, this accepts blank names and values without checking them; a
            // non-null list is changed and returned as the same instance.
            Dimension dimension = new Dimension() { Name = dimensionName, Value = dimensionValue };
            if (dimensionList == null)
            {
                return new List<Dimension>() { dimension };
            }

            dimensionList.Add(dimension);
            return dimensionList;
        }

        /// <summary>
        /// To Add  multiple dimensions to dimension list
        /// </summary>
        /// <param name="keyValuePairs"></param>
        /// <param name="dimensionList"></param>
        /// <returns></returns>
        public static List<Dimension> AddDimensions(List<KeyValuePair<string, string>> keyValuePairs,
            List<Dimension> dimensionList = null)
        {
            // Example: pairs ("TransportType", null) and ("ClientMode", "None") yield only
            // ClientMode=None, and the skipped pair logs a warning.
            var result = new List<Dimension>();
            foreach (var keyValuePair in keyValuePairs)
            {
                if ( String.IsNullOrWhiteSpace(keyValuePair.Key) ) {
                    Logfile.Warn("Trying to add dimension with null Name");
                    continue;
                }
                if ( String.IsNullOrWhiteSpace(keyValuePair.Value) ) {
                    Logfile.Warn("Trying to add dimension with null Value");
                    continue;
                }
                Dimension d = new Dimension() { Name = keyValuePair.Key, Value = keyValuePair.Value };
                result.Add(d);

            }
            // With no list given, only the filtered new list is returned; otherwise the entries
            // are appended to the given list, which is returned as the same instance.
            if (dimensionList == null)
            {
                return result;
            }
            dimensionList.AddRange(result);
            return dimensionList;  
        }

    }

}
