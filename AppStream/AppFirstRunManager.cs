using System;
using AppStream.Infrastructure;

namespace AppStream
{
    public class AppFirstRunManager
    {
        /// <summary>
        /// The marker path is chosen once, when the type initializes. Installing an autoupdater
        /// later does not move it within the same process.
        /// </summary>
        private static readonly AppFirstRunProvider Provider = new AppFirstRunProvider(
            new AppStreamFileSystem(),
            Constants.PerMachineAutoUpdaterFullPath,
            Constants.PerUserAutoUpdaterFullPath,
            System.IO.Path.Combine(Constants.AppDataLocalAmazonAppStreamClientPath, ".firstrun"),
            Constants.AppFirstRunFilePath);

        public static bool IsFirstRunAfterInstallation()
        {
            return Provider.IsFirstRunAfterInstallation();
        }

        public static void SetFirstRunAfterInstallationFlag()
        {
            Provider.SetFirstRunAfterInstallationFlag();
        }

        public static void RemoveFirstRunAfterInstallationFlag()
        {
            Provider.RemoveFirstRunAfterInstallationFlag();
        }
    }

    /// <summary>
    /// The marker file's presence alone means "first run". Its content is never read.
    /// </summary>
    internal sealed class AppFirstRunProvider
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(AppFirstRunManager));

        private readonly IAppStreamFileSystem _fileSystem;
        private readonly string _firstRunFilePath;


        /// <summary>
        /// Determines the correct firstrun marker file path based on installation type.
        /// If either the per-machine or the per-user AutoUpdater is installed, the installed client
        /// first run file path is used; otherwise the legacy first run file path is used.
        /// </summary>
        /// <param name="fileSystem">File system abstraction for checking file existence</param>
        /// <param name="perMachineAutoUpdaterPath">Full path to per-machine autoupdater executable</param>
        /// <param name="perUserAutoUpdaterPath">Full path to per-user autoupdater executable</param>
        /// <param name="installedClientFirstRunFilePath">Full path to client-installed first run file</param>
        /// <param name="legacyFirstRunFilePath">Full path to legacy first run file</param>
        public AppFirstRunProvider(IAppStreamFileSystem fileSystem, 
            string perMachineAutoUpdaterPath, 
            string perUserAutoUpdaterPath,
            string installedClientFirstRunFilePath,
            string legacyFirstRunFilePath)
        {
            _fileSystem = fileSystem;
            // Either autoupdater being present selects the installed-client path. Only when both
            // are absent is the legacy path used.
            _firstRunFilePath = _fileSystem.FileExists(perMachineAutoUpdaterPath) ||
                                _fileSystem.FileExists(perUserAutoUpdaterPath)
                ? installedClientFirstRunFilePath
                : legacyFirstRunFilePath;
        }

        /// <summary>
        /// Errors while checking count as "not first run", so a failure never shows first-run
        /// behaviour by mistake.
        /// </summary>
        public bool IsFirstRunAfterInstallation()
        {
            try
            {
                return _fileSystem.FileExists(_firstRunFilePath);
            }
            catch (Exception e)
            {
                Log.Error("Caught exception while checking if App is running for the First time", e);
            }

            return false;
        }

        public void SetFirstRunAfterInstallationFlag()
        {
            try
            {
                // Unlike check and remove, a failed write is rethrown, so callers know the flag
                // was not set.
                _fileSystem.WriteLine(_firstRunFilePath, bool.TrueString);
            }
            catch (Exception e)
            {
                Log.Error("Caught exception while writing to FirstRun file", e);

                throw;
            }
        }

        /// <summary>
        /// Deleting a missing file is avoided, and any error is only logged. A marker that cannot
        /// be removed stays in place.
        /// </summary>
        public void RemoveFirstRunAfterInstallationFlag()
        {
            try
            {
                if (_fileSystem.FileExists(_firstRunFilePath))
                {
                    _fileSystem.DeleteFile(_firstRunFilePath);
                }
            }
            catch (Exception e)
            {
                Log.Error("Caught exception while deleting to FirstRun file", e);
            }
        }
    }
}
