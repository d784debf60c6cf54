/*
 * Shared test doubles and helpers: a throwaway folder tree laid out like per-user data folders,
 * fixed-value implementations of the settings and app-config interfaces that keep every path under
 * one root, and a capture of log4net events. A test typically creates a TempTree, builds a
 * TestSettingsProvider on its Root or a subfolder, and calls LogCapture.Start before running the
 * code under test. It then queries Events, Metrics, MetricNames or Logged. LogCapture holds one
 * static appender for the whole process, and Start clears it, so tests that read it must not
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Newtonsoft.Json.Linq;
using WorkSpacesApps.Windows.Common.Metric;
using WorkSpacesApps.Windows.Common.Settings;
using Xunit;

namespace Program.Tests.Common
{
    /// <summary>Tests that read the shared log4net repository run one at a time.</summary>
    [CollectionDefinition(Name)]
    public sealed class LogCollection
    {
        /// <summary>
        /// Test classes pass this name to the Collection attribute, and xUnit never runs tests of
        /// one collection in parallel.
        /// </summary>
        public const string Name = "Common log4net";
    }

    /// <summary>A temporary folder laid out like the programs' data folders and a users' profiles folder.</summary>
    internal sealed class TempTree : IDisposable
    {
        /// <summary>
        /// Each instance creates its own uniquely named folder under the system temp directory when
        /// it is constructed, so two trees never share files.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("common-tests-").FullName;

        /// <summary>
        /// Joins Root with the given segments in order, so Path("Users", "a") gives Root/Users/a,
        /// and with no parts it returns Root. System.IO.Path is spelled out in this class because
        /// this method's name hides it.
        /// </summary>
        public string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

        /// <summary>Writes the viewer's per-user files in a profile: LocalAppData/Amazon/AppStreamClient/.client_id and preferences/user_preferences.json.</summary>
        public void WriteViewerFiles(string localAppData, string clientId, string region, DateTime lastWriteUtc)
        {
            // The folder is built from the localAppData argument, not from Root, so callers
            // normally pass a Path(...) inside this tree.
            var dir = System.IO.Path.Combine(localAppData, "Amazon", "AppStreamClient");
            // Creating the preferences subfolder also creates the client folder above it, which
            // both files below need.
            Directory.CreateDirectory(System.IO.Path.Combine(dir, "preferences"));
            var cidFile = System.IO.Path.Combine(dir, ".client_id");
            var prefsFile = System.IO.Path.Combine(dir, "preferences", "user_preferences.json");
            // The id gets a trailing newline, which readers such as
            // TestSettingsProvider.ReadCidFromFile remove with Trim.
            File.WriteAllText(cidFile, clientId + Environment.NewLine);
            File.WriteAllText(prefsFile, new JObject { ["lastAccessedRegion"] = region }.ToString());
            // The timestamps are set after both writes, because writing a file stamps it with the
            // current time. Both files get the same value.
            File.SetLastWriteTimeUtc(cidFile, lastWriteUtc);
            File.SetLastWriteTimeUtc(prefsFile, lastWriteUtc);
        }

        public void Dispose()
        {
            // Deletes the tree recursively. An IOException, for example from a file still open, is
            // swallowed so disposal does not fail the test, and the folder is then left behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// ISettingsProvider whose file and folder paths all lie under the constructor's root, with
    /// constant process, company and OS values. The URIs and the diagnostic flag can be set per
    /// test.
    /// </summary>
    internal sealed class TestSettingsProvider : ISettingsProvider
    {
        private readonly string _root;

        public TestSettingsProvider(string root) => _root = root;

        public string UserPreferenceFilePath => Path.Combine(_root, "user_preferences.json");
        public string ClientIdFilePath => Path.Combine(_root, ".client_id");
        /// <summary>
        /// Returns the trimmed file content, or an empty string when the client id file does not
        /// exist.
        /// </summary>
        public string ReadCidFromFile() => File.Exists(ClientIdFilePath) ? File.ReadAllText(ClientIdFilePath).Trim() : string.Empty;
        public string GetOsVersion() => "TestOs";
        public string AppStreamInstallerUri { get; set; }
        public string AppStreamLckUri { get; set; }
        public string AppStreamRegionalUri { get; set; }
        public string ClientInsightsApiEndpoint { get; set; }
        public string InstallDataPath => Path.Combine(_root, "Updates");
        public string ProcessName => "appstreamclient";
        public string CompanyName => "Amazon Web Services, Inc";
        public string WorkSpacesFolderName => "Amazon WorkSpaces Applications";
        public string CrashDumpDir => Path.Combine(_root, "crash_dumps");
        public string LogFileDir => Path.Combine(_root, "logs");
        public string MetricsDir => Path.Combine(_root, "metrics");
        public bool DiagnosticInfoCollectionAllowed { get; set; }
        /// <summary>
        /// Reads the settable property, so a test can change the answer after building the
        /// provider.
        /// </summary>
        public bool IsDiagnosticInfoCollectionAllowed() => DiagnosticInfoCollectionAllowed;
        public SettingsProvider.Context InstallMode => SettingsProvider.Context.PerMachine;
    }

    internal sealed class TestAppConfig : IAppConfig
    {
        public string ProductVersion { get; set; }
        public bool IsAllUserContext => true;
    }

    /// <summary>Captures the events of the programs' log4net repository (the metricsLogger included).</summary>
    internal static class LogCapture
    {
        /// <summary>
        /// One appender serves every Start call, so whatever was logged since the last Clear is
        /// visible to any reader.
        /// </summary>
        private static readonly MemoryAppender Appender = new MemoryAppender();

        public static void Start()
        {
            // The repository is the one tied to the assembly that defines AppStreamMetricHandler.
            // The cast holds for log4net's default Hierarchy repository type.
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(AppStreamMetricHandler).Assembly);
            lock (Appender)
            {
                // Checking membership first keeps repeated Starts from attaching the appender
                // twice, which would record each event twice.
                if (!hierarchy.Root.Appenders.Contains(Appender))
                {
                    hierarchy.Root.AddAppender(Appender);
                    // An unconfigured log4net hierarchy treats every level as disabled, so it is
                    // marked configured to let events through.
                    hierarchy.Configured = true;
                }
                // A Log4Net.config loaded by another assembly's start (the viewer's) makes metricsLogger non-additive.
                var metricsLogger = (Logger)hierarchy.GetLogger("metricsLogger");
                // The appender is also attached directly to metricsLogger, because with additivity
                // off its events never reach the root's appenders.
                if (!metricsLogger.Appenders.Contains(Appender))
                {
                    metricsLogger.AddAppender(Appender);
                }
                // Additivity is forced off on every Start, whether or not a config file set it.
                // Metric events then arrive once, through metricsLogger's own appender, instead of
                // also through the root.
                metricsLogger.Additivity = false;
                hierarchy.Root.Level = Level.All;
                // Clearing comes last, after the setup, so a test sees only the events logged
                // after its own Start.
                Appender.Clear();
            }
        }

        public static LoggingEvent[] Events => Appender.GetEvents();

        /// <summary>The MetricDatum JSON objects written to metricsLogger.</summary>
        public static List<JObject> Metrics => Events.Where(e => e.LoggerName == "metricsLogger").Select(e => JObject.Parse(e.RenderedMessage)).ToList();

        /// <summary>
        /// A metric without a MetricName property yields null in this list.
        /// </summary>
        public static List<string> MetricNames => Metrics.Select(m => (string)m["MetricName"]).ToList();

        /// <summary>
        /// Events whose rendered message is null count as no match.
        /// </summary>
        public static bool Logged(string text) => Events.Any(e => e.RenderedMessage?.Contains(text) == true);
    }
}
