/*
 * Supplies the folders offered for redirection, plus thin pass-throughs for drive and directory
 * queries, so callers can substitute these lookups in tests. The default list prefers a custom
 * delimited value. Each entry in it is environment-expanded, kept only if it contains a volume
 * separator, and normalized to a full path. If that yields nothing or fails, each configured known
 * folder is resolved instead, and any that throw are skipped. The internal constructor injects the
 * value source, the known-folder resolver and the full-path function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AppStream.Utils;
using AppStream.Utils.VolumeMonitor;
using log4net;

namespace AppStream.FileSystemRedirection
{
    // We want to centralize the access to the filesystem and Environment API, and so we have created this generic class.
    // In this way, other classes can use this class and do not bother about the complexity of mocking our class.
    internal sealed class FileSystemRedirectionEnvironment : IFileSystemRedirectionEnvironment
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FileSystemRedirectionEnvironment));

        private readonly Func<string> _getCustomDefaultFoldersValue;
        private readonly Func<KnownFolder, string> _getKnownFolderPath;
        private readonly Func<string, string> _getFullPath;

        public FileSystemRedirectionEnvironment()
            : this(
                () => new AppStreamClientRegistryManager()
                    .GetSubKeyValue(Constants.FileSystemRedirectionCustomDefaultFolderRegistryKey),
                knownFolder => KnownFolders.GetPath(knownFolder, false))
        {
        }

        internal FileSystemRedirectionEnvironment(Func<string> getCustomDefaultFoldersValue,
            Func<KnownFolder, string> getKnownFolderPath, Func<string, string> getFullPath = null)
        {
            _getCustomDefaultFoldersValue = getCustomDefaultFoldersValue;
            _getKnownFolderPath = getKnownFolderPath;
            // A null getFullPath falls back to Path.GetFullPath, so the public constructor never
            // has to supply it.
            _getFullPath = getFullPath ?? Path.GetFullPath;
        }

        public ICollection<string> GetDefaultFolders()
        {
            // Any failure while loading custom folders is logged and treated as absent, so the
            // known-folder fallback still runs.
            ICollection<string> customDefaultFolders = null;
            try
            {
                customDefaultFolders = GetCustomDefaultFolders();
            }
            catch (Exception e)
            {
                Log.Error("Error encountered while loading custom default folders", e);
            }

            // An empty set, whether from no value or from every entry being rejected, also falls
            // back; custom and known folders are never merged.
            if (customDefaultFolders != null && customDefaultFolders.Any())
            {
                return customDefaultFolders;
            }

            // The set collapses known folders that resolve to the same path string.
            var defaultFolders = new HashSet<string>();
            foreach (var knownFolder in Constants.FileSystemRedirectionKnownFolders)
            {
                try
                {
                    // A resolver that throws drops only that one folder.
                    defaultFolders.Add(_getKnownFolderPath(knownFolder));
                }
                catch (Exception e)
                {
                    Log.Error($"Error encountered while getting known folder path for {knownFolder}", e);
                }
            }

            return defaultFolders;
        }

        public DriveInfo[] GetDrives()
        {
            return DriveInfo.GetDrives();
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public string GetDriveDisplayLabel(DriveInfo driveInfo)
        {
            return LogicalVolumeMonitor.GetDriveDisplayLabel(driveInfo);
        }

        public string GetDriveVolumeLabel(DriveInfo driveInfo)
        {
            return driveInfo.VolumeLabel;
        }

        private ICollection<string> GetCustomDefaultFolders()
        {
            ICollection<string> customDefaultFolders = new HashSet<string>();
            try
            {
                var customDefaultFolderValue = _getCustomDefaultFoldersValue();
                // A null or empty value returns an empty set, which sends GetDefaultFolders to the
                // known folders.
                if (string.IsNullOrEmpty(customDefaultFolderValue))
                {
                    Log.Info("Custom Default Folders value is not found");
                    return customDefaultFolders;
                }

                // StringSplitOptions.None keeps empty entries, such as those between two adjacent
                // delimiters; they contain no volume separator and are skipped below.
                var rawDefaultFolders =
                    customDefaultFolderValue.Split(Constants.FileSystemRedirectionCustomDefaultFoldersDelimiter,
                        StringSplitOptions.None);

                Log.Info("Loading custom default folders");

                foreach (var rawDefaultFolder in rawDefaultFolders)
                {
                    try
                    {
                        // expanding environment variables in the user input from the registry
                        var defaultFolder = Environment.ExpandEnvironmentVariables(rawDefaultFolder);

                        // IF there is no volume separator then, it is invalid.
                        if (defaultFolder.Contains(Path.VolumeSeparatorChar.ToString()))
                        {
                            // For example, an entry with an environment variable that expands to a
                            // drive-rooted path is kept, while a bare relative name such as "Docs"
                            // is dropped rather than resolved against the current directory.
                            customDefaultFolders.Add(_getFullPath(defaultFolder));
                        }
                    }
                    catch (Exception e)
                    {
                        // A single bad entry is logged and skipped without aborting the remaining
                        // entries.
                        Log.Error("Unable to get an absolute path", e);
                    }
                }

                return customDefaultFolders;
            }
            catch (Exception e)
            {
                // We do not want to handle any other types of exception.
                Log.Error("Error while loading custom default folders from user preference store", e);
                // Rethrown so GetDefaultFolders logs the error again and uses the known folders.
                throw;
            }
        }
    }
}
