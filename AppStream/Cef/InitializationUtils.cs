using AppStream.Log;
using AppStream.Utils;
using CefSharp.Wpf;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CefSharp;

namespace AppStream.Cef
{
    public static class InitializationUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InitializationUtils));

        /// <summary>
        /// Parent of the per-process cache folders. It ends with a separator because RootCachePath
        /// is built by plain string concatenation.
        /// </summary>
        private static readonly string rootCacheParentPath = Path.Combine(Path.GetTempPath(), "appstream\\");

        /// <summary>
        /// Keeps this method a separate JIT unit, so the CefSharp types it references are resolved
        /// only when it is called, not when its caller is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void InitializeCefSharp()
        {
            Log.Info("Initializing Cef");

            // Resolve the BrowserSubprocess path: app root first, then the
            // runtimes/<rid>/native layout, falling back to the
            // legacy x64/x86 layout for older installations.
            var browserSubProcessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");
            if (!File.Exists(browserSubProcessPath))
            {
                Log.Info($"CefSharp browser subprocess not found at '{browserSubProcessPath}', probing runtimes/<rid>/native layout");
                var runtimeArch = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                browserSubProcessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", runtimeArch, "native", "CefSharp.BrowserSubprocess.exe");
            }

            // Only reached if the app-root path was missing; at this point it holds the runtimes
            // path, and the legacy layout is tried last.
            if (!File.Exists(browserSubProcessPath))
            {
                Log.Info($"CefSharp browser subprocess not found at '{browserSubProcessPath}', probing legacy x64/x86 layout");
                browserSubProcessPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86", "CefSharp.BrowserSubprocess.exe");
            }

            if (File.Exists(browserSubProcessPath))
            {
                Log.Info($"Resolved CefSharp browser subprocess path: {browserSubProcessPath}");
            }
            else
            {
                // Logged only; initialization continues and will fail inside Cef.
                Log.Error($"CefSharp.BrowserSubprocess.exe not found in any known layout (app root, runtimes\\<rid>\\native, x64/x86 subfolder) under '{AppDomain.CurrentDomain.BaseDirectory}'; CefSharp initialization will fail");
            }

            // Empty when the executable was not found, leaving the user agent as "Chrome/
            // WindowsClient/...".
            var chromeVersion = GetChromeVersion(browserSubProcessPath);
            var settings = new CefSettings()
            {
                // Disable command line args. We should explicitly check its value in CefSettings.CefCommandLineArgs
                BrowserSubprocessPath = browserSubProcessPath,
                CommandLineArgsDisabled = true,
                // Bypass Cache folder conflicts between multiple instances of appstream clients to increase initialization stability
                RootCachePath = rootCacheParentPath + Guid.NewGuid().ToString(),
                // Send userAgent with chrome and WindowsClient version since backend uses it to distinguish client and Browser sessions.
                UserAgentProduct = $"Chrome/{chromeVersion} WindowsClient/{AppStreamUtils.GetClientVersion()} ClientId: {AppStreamClientIdFactory.GetClientId()}"
            };

            // CommandLineArgsDisabled blocks switches from the process command line; switches
            // added here are still applied.
            var cefSettings = GetCefCommandLineArgs();
            foreach (var key in cefSettings.Keys)
            {
                Log.Info($"Adding Cef command line arg {key} = {cefSettings[key]} ");
                settings.CefCommandLineArgs.Add(key, cefSettings[key]);
            }

            // RootCachePath creates a new folder directory for every process that runs
            // As a result Clean up older directory if any
            Task.Run(() => DeleteOlderRootCacheFolders());

            // RootCachePath specifies a unique directory for each AppStreamClient to bypass cache folder locks to improve initialization times
            CefSharp.Cef.Initialize(settings, false, (IBrowserProcessHandler)null);
        }

        /// <summary>
        /// Handles only assembly names starting with "CefSharp". Returning null leaves resolution
        /// to the runtime's default failure.
        /// </summary>
        public static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
        {

            var name = args.Name;
            if (name.StartsWith("CefSharp"))
            {             
                // Takes the simple name from the full display name, e.g. "CefSharp.Core,
                // Version=..., Culture=neutral" becomes "CefSharp.Core.dll".
                var assemblyFileName = name.Split(new[] { ',' }, 2)[0] + ".dll";
                // Resolution order:
                //   1. runtimes\<rid>\native\  (current published layout for Main + WindowsClient)
                //   2. x64\ / x86\             (legacy layout, kept for backward compatibility)
                var runtimeArch = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                var assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", runtimeArch, "native", assemblyFileName);
                if (!File.Exists(assemblyPath))
                {
                    Log.Debug($"CefSharp assembly '{assemblyFileName}' not found at '{assemblyPath}', probing legacy x64/x86 layout");
                    assemblyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.Is64BitProcess ? "x64" : "x86", assemblyFileName);
                }
                if (File.Exists(assemblyPath))
                {
                    Log.Debug($"Resolved CefSharp assembly '{name}' to '{assemblyPath}'");
                    // LoadFile loads from the exact path, bypassing the normal probing that
                    // failed.
                    return Assembly.LoadFile(assemblyPath);
                }
                Log.Warn($"Failed to resolve CefSharp assembly '{name}': not found in runtimes\\<rid>\\native or x64/x86 subfolder; falling back to default loader behavior");
            }
            return null;
        }

        private static string GetChromeVersion(string browserPath)
        {
            if (!File.Exists(browserPath))
            {
                return "";
            }

            // Falls back to an empty version when the file has no product version.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(browserPath)?.ProductVersion ?? "";
        }

        /// <summary>
        /// Get CefCommandLineArgs key-value pairs which need to be added to CefSettings
        /// </summary>
        /// <returns></returns>
        private static Dictionary<string, string> GetCefCommandLineArgs()
        {
            // Each switch is added only when configured with non-whitespace text, and the value is
            // trimmed.
            var cefCommandLineArgs = new Dictionary<string, string>();
            if (AppConfigurationManager.Instance.GetAuthServerWhitelistString() is string authServerWhitelistString
                && !String.IsNullOrWhiteSpace(authServerWhitelistString))
            {
                cefCommandLineArgs.Add("auth-server-whitelist", authServerWhitelistString.Trim());
            }

            if (AppConfigurationManager.Instance.GetAuthNegotiateDelegateWhitelistString() is string authNegotiateDelegateWhitelistString
                && !String.IsNullOrWhiteSpace(authNegotiateDelegateWhitelistString))
            {
                cefCommandLineArgs.Add("auth-delegate-whitelist", authNegotiateDelegateWhitelistString.Trim());
            }

            if (AppConfigurationManager.Instance.IsSystemProxyDisabled())
            {
                cefCommandLineArgs.Add("no-proxy-server", "1");
            }

            return cefCommandLineArgs;
        }

        /// <summary>
        /// Runs in the background while Cef starts. Any exception, including a missing parent
        /// folder on first run, stops the sweep and is only logged.
        /// </summary>
        private static void DeleteOlderRootCacheFolders()
        {
            try
            {
                var existingFolders = Directory.GetDirectories(rootCacheParentPath);
                // Folders older than five days by local creation time are removed. The folder this
                // process just created is never that old.
                var fiveDaysAgo = DateTime.Now.AddDays(-5);

                foreach (var folder in existingFolders)
                {
                    var folderInfo = new DirectoryInfo(folder);
                    // Delete for any folders older than five days should be enough to ensure the ones we're using aren't removed
                    if (folderInfo.CreationTime < fiveDaysAgo)
                    {
                        Directory.Delete(folder, true);
                        Log.Debug("Deleting older rootcache folder: " + folder);
                    }
                }
            }
            catch(Exception e)
            {
                Log.Debug("An error occurred while deleting root cache folders. ", e);
            }
        }
    }
}
