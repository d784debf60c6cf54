/*
 * Describes one application in a catalog as public fields that JSON deserialization fills:
 * identifiers, display text, icon location, supported instance families and platforms, and how to
 * launch it.
 */
#nullable disable
using System.Collections.Generic;

namespace AppStream.Api.Model
{
    public class Application
    {
        public string AppArn;
        public string AppId;
        public string AppSourceArn;
        public long CreatedTime;
        public string Description;
        public string DisplayName;
        public LocationDetails IconLocation;
        public List<string> InstanceFamilies;
        public ExecutableDetails LaunchDetails;
        public string Name;
        public string Namespace;
        public string OwnerAccountId;
        public List<string> Platforms;
        public string IconURL;
        public bool Enabled;
    }

    /// <summary>
    /// Launch details: the executable path, its arguments and the working folder.
    /// </summary>
    public class ExecutableDetails
    {
        public string ExecutableParameters;
        public string ExecutablePath;
        public string WorkingDirectory;
    }
}
