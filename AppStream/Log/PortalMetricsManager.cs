/*
 * Records named timers and count events into two bounded concurrent queues, stamping each with the
 * custom dimensions current at record time. Init creates the portal client, clears the session
 * state, bumps a generation number and starts a 5-second timer that calls Flush; Reset stops the
 * timer and discards everything. FlushAsync runs at most one send at a time: it drains both queues
 * on a pool thread, sends each type in one call, and puts failed batches back only if the
 * generation has not changed. Queued metrics survive Init, so metrics recorded before it are sent
 * by the new client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AppStream.Api;
using AppStream.Model;
using log4net;

namespace AppStream.Log
{
    /// <summary>
    /// Accumulates time and count metrics on the client and periodically sends
    /// them to the portal via <see cref="PortalMetricsClient"/>.
    /// </summary>
    public class PortalMetricsManager
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(PortalMetricsManager));
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single instance once, even when first
        /// accessed from several threads.
        /// </summary>
        private static readonly Lazy<PortalMetricsManager> Lazy =
            new Lazy<PortalMetricsManager>(() => new PortalMetricsManager());

        private readonly Func<string, IPortalMetricsClient> _clientFactory;
        private readonly Func<long> _getUtcNowEpochMs;
        private readonly Func<int, Action, IPortalMetricsFlushTimer> _flushTimerFactory;
        /// <summary>
        /// Null before Init and after Reset, which turns FlushAsync into a no-op; volatile so the
        /// timer thread sees the latest assignment.
        /// </summary>
        private volatile IPortalMetricsClient _client;
        private IPortalMetricsFlushTimer _flushTimer;
        /// <summary>
        /// Incremented by both Init and Reset; a flush captures the value at its start so a failed
        /// send can tell whether the session changed while it ran.
        /// </summary>
        private int _generation;
        private const int FlushIntervalMs = 5000;
        /// <summary>
        /// The cap applies to each queue separately, both when recording and when requeuing after a
        /// failed send.
        /// </summary>
        private const int MaxQueuedMetrics = 500;
        /// <summary>
        /// Holds 0 when idle and 1 while a flush owns the queues; it changes only through
        /// Interlocked calls.
        /// </summary>
        private int _flushing;
        /// <summary>
        /// Set when a flush is turned away as busy; the running flush clears it and starts one more
        /// flush when it finishes, so the rejected request is not lost.
        /// </summary>
        private volatile bool _reflushRequested;
        /// <summary>
        /// Selects the name returned by GetSessionAwareMetricName and adds ":multisession" to the
        /// UserSession dimension.
        /// </summary>
        private volatile bool _isMultiSession;

        /// <summary>Singleton instance.</summary>
        public static PortalMetricsManager Instance => Lazy.Value;

        /// <summary>
        /// Wires in the production dependencies: a real portal client, the system clock in Unix
        /// epoch milliseconds, and a PortalMetricsFlushTimer.
        /// </summary>
        private PortalMetricsManager()
            : this(
                clientFactory: endpoint => new PortalMetricsClient(endpoint),
                getUtcNowEpochMs: () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                flushTimerFactory: (intervalMs, onElapsed) => new PortalMetricsFlushTimer(intervalMs, onElapsed))
        {
        }

        // Active timers: metricName -> start time (epoch ms)
        private readonly ConcurrentDictionary<string, long> _activeTimers = new ConcurrentDictionary<string, long>();

        // Queued completed time metrics
        private readonly ConcurrentQueue<PortalMetricContext> _completedTimeMetrics = new ConcurrentQueue<PortalMetricContext>();

        // Queued completed count metrics
        private readonly ConcurrentQueue<PortalCountEvent> _completedCountMetrics = new ConcurrentQueue<PortalCountEvent>();

        // Custom dimensions
        private readonly ConcurrentDictionary<string, string> _dimensions = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Allows the client, clock and timer to be supplied from outside; each argument is
        /// required and a null throws ArgumentNullException.
        /// </summary>
        internal PortalMetricsManager(
            Func<string, IPortalMetricsClient> clientFactory,
            Func<long> getUtcNowEpochMs,
            Func<int, Action, IPortalMetricsFlushTimer> flushTimerFactory)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _getUtcNowEpochMs = getUtcNowEpochMs ?? throw new ArgumentNullException(nameof(getUtcNowEpochMs));
            _flushTimerFactory = flushTimerFactory ?? throw new ArgumentNullException(nameof(flushTimerFactory));
        }

        public void Init(string portalEndpoint)
        {
            try
            {
                // The client is created before any state changes, so if the factory throws, the
                // catch logs it and the previous client, timer and data stay as they were.
                var newClient = _clientFactory(portalEndpoint);

                StopFlushTimer();

                // Increment generation before reassigning the client so in-flight
                // Flush() tasks can detect the reset and discard stale data.
                Interlocked.Increment(ref _generation);
                _reflushRequested = false;
                _isMultiSession = false;

                // Active timers and dimensions are cleared, but the completed queues are kept, so
                // metrics recorded before Init are still sent.
                _activeTimers.Clear();
                _dimensions.Clear();

                // The client is assigned only after the reset steps, and the flush timer starts
                // last, so no timed flush runs against half-cleared state.
                _client = newClient;

                Log.Info("PortalMetricsManager initialized");

                StartFlushTimer();
            }
            catch (Exception ex)
            {
                Log.Warn("PortalMetricsManager: failed to initialize client", ex);
            }
        }

        /// <summary>
        /// A null or empty key or value is ignored, and a repeated key overwrites. Only metrics
        /// recorded after this call pick up the value; queued ones need
        /// ApplyCurrentDimensionsToQueuedMetrics.
        /// </summary>
        public void SetDimension(string key, string value)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value))
                return;
            _dimensions[key] = value;
        }

        public void SetSessionDimensions()
        {
            try
            {
                // UserSession
                var userSession = AppStreamClientMetadataFactory.NewUserSession
                    ? "newUserSession"
                    : "existingUserSession";
                // Example: a new session with multi-session set gives
                // "newUserSession:windowsClient:multisession", so SetMultiSession must run before
                // this method for the suffix to appear.
                userSession += ":windowsClient";
                if (_isMultiSession)
                    userSession += ":multisession";
                SetDimension("UserSession", userSession);

                // HostArchitecture
                SetDimension("HostArchitecture", System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString());
            }
            catch (Exception ex)
            {
                Log.Warn("PortalMetricsManager: failed to set session dimensions", ex);
            }
        }

        /// <summary>
        /// Backfills currently-set dimensions (e.g. UserSession, HostArchitecture)
        /// into any metrics already sitting in the queue. Without this, metrics that
        /// were recorded before SetSessionDimensions() ran (for example stream launch
        /// time measured from the action click) would be sent to the portal without
        /// those dimensions.
        /// Only adds a dimension if one with the same metricClass isn't already present.
        /// </summary>
        public void ApplyCurrentDimensionsToQueuedMetrics()
        {
            try
            {
                // Each queue is enumerated as a snapshot taken when enumeration starts; a metric a
                // concurrent flush has already drained keeps the dimensions it had.
                var current = BuildDimensions();
                // With no dimensions set there is nothing to merge, so the queued metrics are left
                // as they are.
                if (current.Count == 0) return;

                foreach (var ctx in _completedTimeMetrics)
                {
                    ctx.dimensions = MergeMissingDimensions(ctx.dimensions, current);
                }

                foreach (var ctx in _completedCountMetrics)
                {
                    ctx.dimensions = MergeMissingDimensions(ctx.dimensions, current);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("PortalMetricsManager: failed to backfill dimensions on queued metrics", ex);
            }
        }

        /// <summary>
        /// Returns a new list and never changes either input; existing entries win on the same
        /// metricClass. Example: existing [UserSession=a] with toAdd [UserSession=b,
        /// HostArchitecture=X64] gives [UserSession=a, HostArchitecture=X64]; a null existing gives
        /// a copy of toAdd.
        /// </summary>
        private static List<PortalMetricDimension> MergeMissingDimensions(
            List<PortalMetricDimension> existing,
            List<PortalMetricDimension> toAdd)
        {
            var result = existing != null
                ? new List<PortalMetricDimension>(existing)
                : new List<PortalMetricDimension>();

            foreach (var dim in toAdd)
            {
                if (!result.Any(d => d.metricClass == dim.metricClass))
                {
                    result.Add(new PortalMetricDimension
                    {
                        metricClass = dim.metricClass,
                        instance = dim.instance
                    });
                }
            }

            return result;
        }

        public void SetMultiSession(bool isMultiSession)
        {
            _isMultiSession = isMultiSession;
            Log.Info("PortalMetricsManager: isMultiSession=" + isMultiSession);
        }

        public string GetSessionAwareMetricName(string singleSessionMetric, string multiSessionMetric) {
            if (!_isMultiSession) {
                return singleSessionMetric;
            } else {
                return multiSessionMetric;
            }
        }

        /// <summary>
        /// Start (or restart) a named timer.
        /// </summary>
        public void StartTimer(string metricName)
        {
            // The indexer overwrites any running timer of the same name, so restarting discards
            // the earlier start time.
            var now = _getUtcNowEpochMs();
            _activeTimers[metricName] = now;
            Log.Info($"PortalMetricsManager: started timer '{metricName}' at {now}");
        }

        public bool StartTimerIfNotActive(string metricName)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // TryAdd leaves an existing entry untouched, so a second call keeps the first start
            // time and returns false.
            bool started = _activeTimers.TryAdd(metricName, now);

            if (started)
            {
                Log.Info($"PortalMetricsManager: started timer '{metricName}' at {now}");
            }
            else
            {
                Log.Info($"PortalMetricsManager: timer '{metricName}' already active, keeping original start");
            }
            return started;
        }

        /// <summary>
        /// Start (or restart) a named timer with a custom epoch-ms start time.
        /// Useful for timers whose real start time occurred before PortalMetricsManager.Init.
        /// </summary>
        public void StartTimer(string metricName, long startTimeEpochMs)
        {
            // Example: a start of 1000 passed here and a stop when the clock reads 4500 records a
            // lapsed value of 3500 ms.
            _activeTimers[metricName] = startTimeEpochMs;
            Log.Info($"PortalMetricsManager: started timer '{metricName}' at {startTimeEpochMs} (override)");
        }

        /// <summary>
        /// Stop a named timer, capture the metric, and add to completed queue.
        /// </summary>
        public bool StopTimer(string metricName)
        {
            // TryRemove lets only one of several concurrent stops for the same name record a
            // metric; the others log a warning and return false.
            if (!_activeTimers.TryRemove(metricName, out var startMs))
            {
                Log.Warn($"PortalMetricsManager: no active timer '{metricName}' to stop");
                return false;
            }

            var endMs = _getUtcNowEpochMs();
            var lapsed = endMs - startMs;

            var context = new PortalMetricContext
            {
                eventName = metricName,
                startAt = startMs,
                endAt = endMs,
                lapsed = lapsed,
                idle = 0,
                completed = true,
                dimensions = BuildDimensions()
            };

            // When the queue is full the metric is dropped, yet true is still returned, because
            // the return value reports only that an active timer existed.
            if (_completedTimeMetrics.Count >= MaxQueuedMetrics)
            {
                Log.Warn($"PortalMetricsManager: dropping timer '{metricName}' (queue full)");
                return true;
            }

            _completedTimeMetrics.Enqueue(context);
            Log.Info($"PortalMetricsManager: stopped timer '{metricName}', duration={lapsed}ms");
            return true;
        }

        /// <summary>
        /// Abort a timer without capturing a metric.
        /// </summary>
        public bool AbortTimer(string metricName)
        {
            // Returns false when no timer by that name is running; nothing is queued either way.
            bool removed = _activeTimers.TryRemove(metricName, out _);
            if (removed)
                Log.Info($"PortalMetricsManager: aborted timer '{metricName}'");
            return removed;
        }

        /// <summary>
        /// Record a count event.
        /// </summary>
        public void AddEvent(string eventName)
        {
            // The time and dimensions are captured at the call; the event is dropped with a
            // warning when the count queue already holds 500 entries.
            var evt = new PortalCountEvent
            {
                eventName = eventName,
                occurredAt = _getUtcNowEpochMs(),
                dimensions = BuildDimensions()
            };

            if (_completedCountMetrics.Count >= MaxQueuedMetrics)
            {
                Log.Warn($"PortalMetricsManager: dropping event '{eventName}' (queue full)");
                return;
            }

            _completedCountMetrics.Enqueue(evt);
            Log.Info($"PortalMetricsManager: recorded event '{eventName}'");
        }

        /// <summary>
        /// Fire-and-forget convenience wrapper.
        /// </summary>
        public void Flush()
        {
            // The returned task is discarded, so callers do not wait for the send.
            _ = FlushAsync();
        }
        /// <summary>
        /// Flush all completed metrics to the portal via a single API call per metric type.
        /// Drains the queue up front so concurrent AddEvent/StopTimer calls land in the
        /// fresh queue and are sent on the next cycle instead of being stuck behind us.
        /// </summary>
        internal Task FlushAsync()
        {
            // The client is read once into a local, so a concurrent Reset that sets _client to
            // null does not affect this flush.
            var client = _client;
            // A missing or disabled client skips the flush without draining, so queued metrics
            // wait for a later attempt.
            if (client == null || client.IsDisabled)
                return Task.CompletedTask;

            // Reject concurrent flushes to preserve queue ordering.
            if (Interlocked.CompareExchange(ref _flushing, 1, 0) != 0)
            {
                // The losing caller returns at once; the flush already running picks up this
                // request in its finally block.
                _reflushRequested = true;
                return Task.CompletedTask;
            }

            // The generation is captured on the calling thread before the work is queued, so a
            // Reset in between makes a failed batch be discarded rather than requeued.
            int capturedGeneration = Volatile.Read(ref _generation);

            return Task.Run(() =>
            {
                try
                {
                    var timeMetrics = DrainQueue(_completedTimeMetrics);
                    var countEvents = DrainQueue(_completedCountMetrics);

                    // Each type is sent and retried independently, so a failure sending time
                    // metrics does not stop the count events from being sent.
                    if (timeMetrics.Count > 0)
                    {
                        try
                        {
                            client.SendTimeMetrics(timeMetrics);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"PortalMetricsManager: failed to send {timeMetrics.Count} time metrics", ex);
                            // Requeued items go to the tail, behind anything recorded during the
                            // send.
                            RequeueIfCurrentGeneration(timeMetrics, _completedTimeMetrics, capturedGeneration);
                        }
                    }

                    if (countEvents.Count > 0)
                    {
                        try
                        {
                            client.SendCountMetrics(countEvents);
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"PortalMetricsManager: failed to send {countEvents.Count} count metrics", ex);
                            RequeueIfCurrentGeneration(countEvents, _completedCountMetrics, capturedGeneration);
                        }
                    }
                }
                finally
                {
                    // The flag is released before the reflush check so that the follow-up Flush
                    // can take it.
                    Interlocked.Exchange(ref _flushing, 0);
                    if (_reflushRequested)
                    {
                        _reflushRequested = false;
                        Flush();
                    }
                }
            });
        }

        public void Reset()
        {
            // The generation is bumped first so that an in-flight flush discards its batch if the
            // send fails; a send already under way still goes out on the client it captured.
            Interlocked.Increment(ref _generation);
            StopFlushTimer();
            _reflushRequested = false;

            _isMultiSession = false;

            _activeTimers.Clear();
            // Draining here simply discards the queued metrics, and clearing the client keeps
            // FlushAsync a no-op until the next Init.
            DrainQueue(_completedTimeMetrics);
            DrainQueue(_completedCountMetrics);
            _dimensions.Clear();
            _client = null;

            Log.Info("PortalMetricsManager: reset");
        }

        /// <summary>
        /// Re-enqueues drained metrics only if no Reset() has bumped the generation
        /// since we started. Also enforces MaxQueuedMetrics to bound memory under
        /// persistent backend failures.
        /// </summary>
        private void RequeueIfCurrentGeneration<T>(List<T> items, ConcurrentQueue<T> queue, int expectedGeneration)
        {
            // A changed generation means Init or Reset ran during the send, so the batch belongs
            // to an earlier session and is dropped.
            if (Volatile.Read(ref _generation) != expectedGeneration)
            {
                Log.Warn($"PortalMetricsManager: discarding {items.Count} stale metrics from previous session");
                return;
            }

            // The batch is kept or dropped as a whole: with 450 queued and 100 failed, 550 exceeds
            // 500, so all 100 are dropped.
            if (queue.Count + items.Count > MaxQueuedMetrics)
            {
                Log.Warn($"PortalMetricsManager: dropping {items.Count} metrics (queue full)");
                return;
            }

            foreach (var item in items)
            {
                queue.Enqueue(item);
            }
        }

        private void StartFlushTimer()
        {
            // Stopping first ensures only one timer is ever calling Flush.
            StopFlushTimer();
            _flushTimer = _flushTimerFactory(FlushIntervalMs, Flush);
            _flushTimer.Start();
        }

        private void StopFlushTimer()
        {
            // The atomic exchange lets only one caller get a given timer, so it is stopped and
            // disposed once.
            var timer = Interlocked.Exchange(ref _flushTimer, null);
            timer?.Stop();
            timer?.Dispose();
        }

        private List<PortalMetricDimension> BuildDimensions()
        {
            // Each metric gets its own list, so later SetDimension calls do not change metrics
            // already recorded; the order follows the dictionary's enumeration and is not fixed.
            return _dimensions.Select(kv => new PortalMetricDimension
            {
                metricClass = kv.Key,
                instance = kv.Value
            }).ToList();
        }

        private static List<T> DrainQueue<T>(ConcurrentQueue<T> queue)
        {
            var items = new List<T>();
            // Items enqueued while the loop runs may be taken now or left for the next drain.
            while (queue.TryDequeue(out var item))
                items.Add(item);
            return items;
        }
    }
}
