/*
 * Handles application startup, shutdown and crash reporting. The constructor hooks the exception
 * events, forces software rendering and parses the command line. A streaming URL of one particular
 * sign-in kind is forwarded over a named pipe, and this process then shuts down. OnStartup either
 * handles a jump-list argument and exits, or runs StartApp. StartApp initializes the Dcv library,
 * logging, the resource monitor and log upload, builds the MainWindow, then runs the first-run and
 * EULA check, which may start a background update that OnExit cancels and waits for. AppCatalog is
 * a lazily created singleton that caches the application catalog.
 */
using AppStream;
using AppStream.Api;
using AppStream.Api.Model;
using AppStream.Cef;
using AppStream.Log;
using AppStream.Model;
using AppStream.NamedPipe;
using AppStream.Saml;
using AppStream.Usb;
using AppStream.Utils;
using CefSharp;
using CefSharp.Wpf;
using DcvWpf;
using log4net;
using log4net.Config;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ViewerApp;

using ViewerApp.Utils;
using Application = System.Windows.Application;

namespace ViewerApp
{
    public partial class App
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(App));
        /// <summary>
        /// Shared settings: StartApp reads SkipFirstRun and SetLogLevel reads LogLevel.
        /// </summary>
        public static AppStreamConfigurationManager Configuration = new AppStreamConfigurationManager();

        /// <summary>
        /// Cancelled in OnExit; its token is passed to the background log upload so that upload can
        /// stop on shutdown.
        /// </summary>
        private readonly CancellationTokenSource _appShutdownCancellationTokenSource = new CancellationTokenSource();
        private readonly AutoUpdateManager _autoUpdateManager = new AutoUpdateManager();

        private static readonly string LegacyNiceViewerPath = "/NICE/DCV/niceviewer.exe";
        private MainWindow window;
        private const double IntialWindowSizeFactor = 0.5;
        /// <summary>
        /// Reentrancy guard for CurrentDomain_FirstChanceException.
        /// </summary>
        private volatile bool _insideFirstChanceExceptionHandler;
        private AppStreamResourceMonitor resourceMonitor = new AppStreamResourceMonitor();

        /// <summary>
        /// Starts as an already completed task, so OnExit can Wait on it even when no update was
        /// started.
        /// </summary>
        private Task _updateTask = Task.FromResult(true);

        public App()
        {
            // The handlers are attached first so that exceptions raised during the rest of startup
            // are also seen.
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            var processStart = Process.GetCurrentProcess().StartTime;
            var startTimeUtc = processStart.ToUniversalTime();
            Log.Info($"Process start time (UTC): {startTimeUtc:yyyy-MM-dd HH:mm:ss.fff}; " +
                     $"elapsed since process start: {(DateTime.UtcNow - startTimeUtc).TotalMilliseconds:F0} ms");

            // GetCommandLineArgs includes the executable path as its first element, hence Skip(1);
            // StartApp later parses e.Args, which does not include it.
            AppStreamApplicationConfiguration appStreamAppConfig = AppStreamCommandLineParser.Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());

            // if this is a2 and a sign in for eucsaml attempt the url is sent through a named pipe to igc
            if (appStreamAppConfig != null
                && !string.IsNullOrEmpty(appStreamAppConfig.ProtocolStreamingUrl)
                && !SamlDomainVerifier.IsSamlDomain(appStreamAppConfig.ProtocolStreamingUrl)
                && SamlDomainVerifier.IsEucSamlStreamingUrl(appStreamAppConfig.ProtocolStreamingUrl))
            {
                // Returning here skips the assembly resolver and CEF setup, because
                // SendAs2EucSamlUrl has already asked the application to shut down.
                SendAs2EucSamlUrl(appStreamAppConfig.ProtocolStreamingUrl);
                return;
            }

            // assembly resolver for cef and other dlls to be loaded from bin
            AppDomain.CurrentDomain.AssemblyResolve += InitializationUtils.AssemblyResolver;

            // CEF initialization is a best-effort operation that may fail. In that case, we will log the failure and continue as normal.
            InitializationUtils.InitializeCefSharp();

        }

        /// <summary>
        /// Reads the sessionid query parameter, e.g. ?sessionid=abc gives abc and a missing
        /// parameter gives null. It sends that value with the full URL over the named pipe and then
        /// shuts the application down.
        /// </summary>
        private void SendAs2EucSamlUrl(string as2StreamingUrl)
        {
            var uriBuilder = new UriBuilder(as2StreamingUrl);
            var queryComponents = HttpUtility.ParseQueryString(uriBuilder.Query);
            new NamedPipeClient().SendMessage(as2StreamingUrl, queryComponents["sessionid"]);
            Application.Current.Shutdown();
        }
        protected override void OnExit(ExitEventArgs e)
        {
            // Cancel comes first so token-aware background work can stop before the blocking wait
            // below.
            _appShutdownCancellationTokenSource.Cancel();

            // Blocks shutdown until the auto update and the USB driver check chained after it have
            // finished.
            _updateTask.Wait();
            resourceMonitor.Dispose();

            base.OnExit(e);
        }

        /// <summary>
        /// Note that this method has been set to catch corrupted state
        /// exceptions, this is to make sure if a CEF crash happens throughout 
        /// the lifetime of the client the Garbage Collector does not fire
        /// and fatal crash the client.
        /// </summary>

        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        protected override void OnStartup(StartupEventArgs e)
        {
            // handle jump list arguments from WorkSpaces Applications client (iwc, catalog refresh)
            if (e?.Args?.Length > 0 && WinApiHelper.JumpTaskArgumentList.Contains(e.Args[0]))
            {
                Log.Info($"Received OnStartup with arg: {e.Args[0]}");
                // The app is not started for these arguments: the handler runs and the application
                // shuts down at once.
                WinApiHelper.HandleStartupArgs(e.Args[0]);
                Application.Current.Shutdown();
                return;
            }

            StartApp(e);
        }


        private void StartApp(StartupEventArgs e)
        {
            AppStreamMetricHandler.Instrument(
                () =>
                {
                    // Logging is initialized here, before the resource monitor, the background
                    // upload and the first Log.Info calls below.
                    base.OnStartup(e);
                    DcvWpf.Dcv.Initialize();

                    AppStreamLogFileHandler.Initialize();

                    resourceMonitor.StartResourceMonitoring();
                    AppStreamLogFileHandler.AsyncUploadAndArchiveOldFiles(_appShutdownCancellationTokenSource.Token);

                    // log client id initially when starting app
                    string clientId = AppStreamClientIdFactory.GetClientId();
                    Log.Info($"Starting app. CID: {clientId}");
                    LogAgentVersion();

                    // e.Args already excludes the executable path, so it is parsed as is; a null
                    // result means the arguments were rejected.
                    AppStreamApplicationConfiguration appStreamAppConfig = AppStreamCommandLineParser.Parse(e.Args);

                    // if the application was launched with incorrect command line arguments
                    // close the application immediately.
                    if (appStreamAppConfig == null)
                    {
                        Application.Current.Shutdown();
                        return null;
                    }

                    // Routing the library's log output into log4net is optional; any failure is
                    // ignored and startup continues.
                    try { DcvWpf.Dcv.LogHandler = DcvLogWrapper.HandleDcvLog; } catch { }
                    Log.Info($"Starting WorkSpaces Applications Viewer {Assembly.GetExecutingAssembly().GetName().Version}");
                    Log.Info(Application.ResourceAssembly.FullName ?? "");
                    Log.Info("OS: " + Environment.OSVersion.VersionString + ", architecture: " + (Environment.Is64BitProcess ? "x64" : "x86"));
                    Log.Info(".NET version: " + GetDotNetVersionStringFromRegistry());

                    // The window is created and configured before SetLogLevel, so anything logged
                    // during its setup uses the level from the log4net configuration.
                    window = new MainWindow();
                    window.SetInitialSettings(appStreamAppConfig);
                    SetLogLevel();

                    Log.Info("Welcome to " + Application.ResourceAssembly.FullName);
                    return null;
                },
                "OnStartup");

            // if configuration is set to skip first run, only clear the first run flag
            if (Configuration.SkipFirstRun)
            {
                // With SkipFirstRun, only the first-run flag is cleared; there is no dialog, no
                // EULA check and no auto update.
                AppFirstRunManager.RemoveFirstRunAfterInstallationFlag();
            }
            else
            {
                PerformFirstRunTasks();
            }
        }

        /// <summary>
        /// Shows the first-run dialog when required and checks that EULA version 1.0 is accepted.
        /// On acceptance the first-run flag is cleared and an auto update starts, with the USB
        /// driver check chained after it however the update ends. That task is stored in
        /// _updateTask so OnExit waits for it. Without acceptance the main window is closed. The
        /// USB opt-in metric is emitted in both cases.
        /// </summary>
        private void PerformFirstRunTasks()
        {
            AppStreamMetricHandler.Instrument(() =>
            {
                FirstRunWindow firstRunWindow = new FirstRunWindow();
                firstRunWindow.ShowDialogIfRequired();
                var appConfigManager = AppConfigurationManager.Instance;

                if (appConfigManager.IsEulaAccepted("1.0"))
                {                    
                    AppFirstRunManager.RemoveFirstRunAfterInstallationFlag();

                    _updateTask = _autoUpdateManager.PerformAutoUpdateIfAvailableAsync()
                        .ContinueWith(_ =>
                    {
                        _autoUpdateManager.CheckAndUpdateUsbDriver();
                    });
                }
                else
                {
                    window.Close();
                }

                return null;
            }, "FirstRun");
            
            UsbDriverSetup.EmitUsbDriverOptedInMetric();
        }

        /// <summary>
        /// Sizes the window to half the width and height of the screen under the mouse cursor, e.g.
        /// 1920x1080 gives 960x540; the position is left unchanged.
        /// </summary>
        private void SetWindowPositionAndSize(MainWindow window)
        {
            var screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
            window.Width = screen.Bounds.Width * IntialWindowSizeFactor;
            window.Height = screen.Bounds.Height * IntialWindowSizeFactor;
        }

        private static void LogAgentVersion()
        {
            try
            {
                var version = string.Join(".", Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.').Take(3));
                Log.Info($"Agent Version: {version}");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get agent version", ex);
            }
        }

        private void CurrentDomain_FirstChanceException(
          object sender,
          FirstChanceExceptionEventArgs e)
        {
            // Returns at once unless debug logging is on, because every thrown exception passes
            // through this handler.
            if (!Log.IsDebugEnabled)
            {
                return;
            }

            // Log.Debug can itself throw, which would raise this event again on the same path; the
            // flag stops that recursion.
            if (_insideFirstChanceExceptionHandler)
            {
                return;
            }

            _insideFirstChanceExceptionHandler = true;

            try
            {
                Log.Debug("First Chance Exception\n" + Environment.StackTrace, e.Exception);
            }
            catch
            {
            }
            finally
            {
                _insideFirstChanceExceptionHandler = false;
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is not guaranteed to be an Exception, so ex may be null; the metric
            // name then ends right after the dot.
            Exception ex = e.ExceptionObject as Exception;
            AppStreamMetricHandler.EmitCount($"ClientCrash.{ex?.GetType()}", 1);

            Log.Error("Fatal Exception. App Crash:", ex);
            DumpFatalException(ex);
        }

        /// <summary>
        /// Write fatalException to the event log and a crash dump to disk.
        /// Optionally let the user upload the crash dump.
        /// </summary>
        private void DumpFatalException(Exception ex)
        {
            // The entry is written under the Application source, and a failed write is ignored so
            // the dump is still taken.
            string sSource = "Application";
            string sLog = "Name: amazonworkspacesapplications" +
                "\nException message: " + ex.Message +
                "\nException type: " + ex.GetType().FullName +
                "\nException stack: " + ex.StackTrace;
            // The inner exception is appended in full, including its own stack.
            if (ex.InnerException != null)
                sLog += "\nInner Exception: " + ex.InnerException.ToString();

            try
            {
                EventLog.WriteEntry(sSource, sLog, EventLogEntryType.Error);
            }
            catch
            {

            }

            string clientDumpPath = Constants.CrashDumpDir;
            // A failure to create the folder is ignored here; the dump write below then fails
            // inside its own try.
            if (!Directory.Exists(clientDumpPath))
            {
                try
                {
                    Directory.CreateDirectory(clientDumpPath);
                }
                catch
                { }
            }

            try
            {
                var processId = Process.GetCurrentProcess().Id;
                // The name combines the process id with local time to the second, in the form
                // crash_dump-[pid]-yyyy-MM-dd-HH-mm-ss.dmp.
                var fileName = $"crash_dump-[{processId}]-{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.dmp";
                MiniDumpGenerator.MiniDumpToFile(clientDumpPath + "\\" + fileName);

                // Optionally prompt user to upload the dump
                if (AppConfigurationManager.Instance.UserUploadOfClientLogsAllowed
                    && MessageBox.Show(AppStream.Properties.Resources.CrashDumpUploadText, AppStream.Properties.Resources.ErrorCaption, MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                {
                    // The upload is waited on synchronously because the process is killed right
                    // after this block.
                    AppStreamLogFileHandler.UploadCrashDumpFilesAsync(new CancellationTokenSource()).Wait();
                }
            }
            catch (Exception logSubmissionException)
            {
                Log.Error("Error while performing crash dump tasks", logSubmissionException);
            }

            Log.Error("Fatal exception", ex);
            // Kill ends the process immediately, so OnExit and any other shutdown handlers do not
            // run.
            Process.GetCurrentProcess().Kill();
        }

        // reading the registry edit below only succeeds for .NET 4.0 and 4.5.x, not 3.5
        private static String GetDotNetVersionStringFromRegistry()
        {
            // Opens the registry key for the .NET Framework entry. 
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).
                                      OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                // A missing key or Release value means no 4.5-or-later entry; otherwise the DWORD
                // value is cast to int and mapped to a version name.
                if (ndpKey != null && ndpKey.GetValue("Release") != null)
                {
                    return ConvertDotNetVersionString((int)ndpKey.GetValue("Release"));
                }
                else
                {
                    return ".NET Framework Version 4.5 or later is not detected";
                }
            }
        }

        // Checking the version using >= enables forward compatibility.
        private static String ConvertDotNetVersionString(int releaseKey)
        {
            // Thresholds run from newest to oldest, so the first match is the newest version whose
            // minimum is reached, e.g. 461814 fails 528040, passes 461808 and yields 4.7.2.
            if (releaseKey >= 528040)
                return "4.8 or later";
            if (releaseKey >= 461808)
                return "4.7.2";
            if (releaseKey >= 461308)
                return "4.7.1";
            if (releaseKey >= 460798)
                return "4.7";
            if (releaseKey >= 394802)
                return "4.6.2";
            if (releaseKey >= 394254)
                return "4.6.1";
            if (releaseKey >= 393295)
                return "4.6";
            if (releaseKey >= 379893)
                return "4.5.2";
            if (releaseKey >= 378675)
                return "4.5.1";
            if (releaseKey >= 378389)
                return "4.5";
            // This code should never execute. A non-null release key should mean
            // that 4.5 or later is installed.
            return "No 4.5 or later version detected";
        }

        /// <summary>
        /// Applies Configuration.LogLevel to the log4net root logger. An empty setting keeps the
        /// configured level, and any error is only logged as a warning.
        /// </summary>
        private void SetLogLevel()
        {
            try
            {
                string configLogLevelSetting = Configuration.LogLevel;
                if (string.IsNullOrEmpty(configLogLevelSetting))
                {
                    return;
                }

                var loggerRepository = LogManager.GetRepository();
                // The level is looked up by its name, e.g. DEBUG; a null result leaves the current
                // level unchanged.
                var eventDebugLevel = loggerRepository.LevelMap[configLogLevelSetting];
                if (eventDebugLevel != null)
                {
                    Log.Info($"Setting log level {eventDebugLevel}");
                    ((log4net.Repository.Hierarchy.Hierarchy)loggerRepository).Root.Level = eventDebugLevel;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error while setting log level", ex);
            }
        }
    }

    /// <summary>
    /// Process-wide singleton that caches the catalog fetched through PhotonPortalApiClient for the
    /// current streaming request. It also remembers whether the dynamic catalog is enabled. Builder
    /// sessions get no catalog at all.
    /// </summary>
    internal class AppCatalog : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppCatalog));
        private static readonly object InstanceCreationLock = new object();
        private List<CatalogModel> _catalogModels;
        private static AppCatalog _instance;
        private bool _dynamicApplicationCatalogEnabled;
        public static AppCatalog GetInstance()
        {
            lock (InstanceCreationLock)
            {
                // Creation happens under InstanceCreationLock, so concurrent first calls share a
                // single instance.
                return _instance ?? (_instance = new AppCatalog());
            }
        }
        private AppCatalog()
        {
            _dynamicApplicationCatalogEnabled = false;
        }

        public List<CatalogModel> GetCatalog()
        {
            try
            {
                // no need to populate the app catalog for image builder/app block builder sessions
                if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true 
                    || AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
                {
                    return null;
                }
                // Only a non-empty list counts as cached; a null or empty result is fetched again
                // on the next call.
                if (_catalogModels?.Count > 0)
                {
                    return _catalogModels;
                }

                // Fetches are serialized by the same lock that guards instance creation.
                lock (InstanceCreationLock)
                {
                    _catalogModels = new PhotonPortalApiClient(AppStreamClientMetadataFactory.StartStreamingRequest?.ApiEndpoint).GetCatalog();

                    if (_catalogModels?.Count > 0)
                    {
                        // The flag is taken from the first catalog entry only.
                        _dynamicApplicationCatalogEnabled = _catalogModels[0].DynamicApplicationCatalogEnabled;
                    }
                }

                return _catalogModels;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to get ApplicationCatalog from PhotonPortal API Client: ", ex);
                return null;
            }
        }

        /// <summary>
        /// Forces the flag on; a later fetch that returns entries sets it again from the first
        /// entry.
        /// </summary>
        public void SetDynamicApplicationCatalogEnabled()
        {
            _dynamicApplicationCatalogEnabled = true;
        }

        public bool IsDynamicApplicationCatalogEnabled()
        {
            try
            {
                // no need to populate the app catalog for image builder/app block builder sessions
                if (AppStreamClientMetadataFactory.StartStreamingRequest?.IsImageBuilder == true || AppStreamClientMetadataFactory.StartStreamingRequest?.IsAppBlockBuilder == true)
                {
                    return false;
                }

                // Fetches only when the flag is off and no fetch has stored a list yet; a stored
                // empty list is not fetched again here.
                if (!_dynamicApplicationCatalogEnabled && _catalogModels == null)
                {
                    GetCatalog();
                }

                return _dynamicApplicationCatalogEnabled;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to check if DynamicApplicationCatalog is Enabled ", ex);
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                // Only the static reference is cleared, so the next GetInstance builds a new
                // instance with an empty cache.
                _instance = null;
            }
            catch (Exception ex)
            {
                Log.Error("Error while disposing AppCatalog: ", ex);
            }
        }

    }
}
