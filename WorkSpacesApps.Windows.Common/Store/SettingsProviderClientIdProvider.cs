/*
 * Returns a client ID read through the settings provider; when that text isn't a GUID, it makes a
 * new GUID and tries to write it to the client ID file. The first result is cached in the
 * instance, so later calls never touch the file.
 */
namespace WorkSpacesApps.Windows.Common.Store
{
    using System;
    using System.IO;
    using log4net;
    using WorkSpacesApps.Windows.Common.Settings;

    /// <summary>
    /// Provides the client ID from the settings provider's client ID file, creating one when it is missing or malformed.
    /// </summary>
    public class SettingsProviderClientIdProvider : IClientIdProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(SettingsProviderClientIdProvider));

        private readonly ISettingsProvider _settingsProvider;

        private string _clientId;

        public SettingsProviderClientIdProvider(ISettingsProvider settingsProvider)
        {
            _settingsProvider = settingsProvider;
        }

        /// <inheritdoc />
        public string GetClientId()
        {
            if (_clientId == null)
            {
                var cid = _settingsProvider.ReadCidFromFile();
                // Null, empty or malformed text fails to parse and leads to a new ID.
                if (!Guid.TryParse(cid, out _))
                {
                    cid = Guid.NewGuid().ToString();
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_settingsProvider.ClientIdFilePath));
                        // The directory is created first so the write can succeed when the folder
                        // doesn't exist yet.
                        File.WriteAllText(_settingsProvider.ClientIdFilePath, cid + Environment.NewLine);
                        _log.Info("Created a new client ID");
                    }
                    catch (Exception e)
                    {
                        _log.Warn("Caught exception while writing to CID file.", e);
                    }
                }

                // This is cached even when the write failed, so this instance keeps returning the
                // same new GUID.
                _clientId = cid;
            }

            return _clientId;
        }
    }
}
