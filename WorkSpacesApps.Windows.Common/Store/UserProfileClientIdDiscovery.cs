/*
 * Looks for the client ID file in the current account's local app data first, and otherwise takes
 * the most recently written copy among the user profiles. It returns the file's first line when
 * that parses as a GUID. It reads the file on every call, writes nothing, and returns an empty
 * string when no file is found, the text isn't a valid GUID, or an error occurs.
 */
namespace WorkSpacesApps.Windows.Common.Store
{
    using System;
    using System.IO;
    using log4net;

    /// <summary>
    /// Provides the viewer's client ID from the user profiles, for a process that runs as another account.
    /// </summary>
    public class UserProfileClientIdDiscovery : IClientIdProvider
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(UserProfileClientIdDiscovery));

        private readonly string _localAppData;

        private readonly string _profilesRoot;

        public UserProfileClientIdDiscovery()
            : this(UserProfileFiles.LocalAppData, UserProfileFiles.ProfilesRoot)
        {
        }

        internal UserProfileClientIdDiscovery(string localAppData, string profilesRoot)
        {
            _localAppData = localAppData;
            _profilesRoot = profilesRoot;
        }

        /// <inheritdoc />
        public string GetClientId()
        {
            try
            {
                var clientIdFile = UserProfileFiles.Find(UserProfileFiles.ClientIdFile, _localAppData, _profilesRoot);
                if (clientIdFile != null)
                {
                    using (var reader = new StreamReader(clientIdFile))
                    {
                        // Only the first line is checked, after trimming surrounding spaces; an
                        // empty file gives null, which fails the parse.
                        var cid = reader.ReadLine()?.Trim();
                        if (Guid.TryParse(cid, out _))
                        {
                            return cid;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("Unable to discover the client id from the user profiles", e);
            }

            return string.Empty;
        }
    }
}
