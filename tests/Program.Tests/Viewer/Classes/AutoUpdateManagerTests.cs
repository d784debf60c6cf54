using System.IO;
using AppStream;
using ViewerApp;
using Xunit;

namespace Program.Tests.Viewer.Classes
{
    public class AutoUpdateManagerTests
    {
        // The updater starts unless the administrator disabled auto update; the per-machine updater
        // is preferred, then the per-user one; none installed means nothing to start.
        [Theory]
        [InlineData("True", true, true, false)]
        [InlineData(null, false, true, true)]
        [InlineData("False", false, false, false)]
        public void Updater_StartsUnlessDisabledOrMissing(string autoUpdateDisabled, bool perMachineInstalled, bool perUserInstalled, bool started)
        {
            // An installed updater is a program that starts and ends at once.
            string missing = Path.Combine(Path.GetTempPath(), "missing-updater.exe");
            var configuration = new AppConfigurationManager(new Store { AutoUpdateDisabled = autoUpdateDisabled });
            var manager = new AutoUpdateManager(configuration, perMachineInstalled ? "/bin/true" : missing, perUserInstalled ? "/bin/true" : missing);

            Assert.Equal(started, manager.PerformAutoUpdateIfAvailable());
        }

        private sealed class Store : IAppConfigurationStore, IAppConfigurationKey
        {
            public string AutoUpdateDisabled { get; set; }
            public void SetCurrentUserValue(string name, string value) { }
            public string GetCurrentUserValue(string name) => null;
            public string GetLocalMachineValue(string name) => null;
            public IAppConfigurationKey OpenLocalMachineSubkey() => this;
            public string GetValue(string name) => name == "AutoUpdateDisabled" ? AutoUpdateDisabled : null;
            public string GetLastAccessedRegion() => null;
            public bool IsUsbDriverUptoDate() => true;
            public void Dispose() { }
        }
    }
}
