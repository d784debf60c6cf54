/*
 * Tests per-user remembered settings and catalog ordering. SignIn sets the static account, stack
 * and streaming request, then calls Configure on the shared UserSettingsManager instance. The
 * assertions depend on that call switching the singleton to the named user. The catalog test
 * builds an ordered list with SortedInsert and prunes it with RemoveAll.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AppStream;
using AppStream.Model;
using CollectionExtensions;
using Program.Tests.AppStream;
using ViewerApp.Toolbar;
using Xunit;

namespace Program.Tests.Viewer
{
    [Collection(AppStreamStaticState.Name)]
    public class ViewerSettingsTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets a fresh GUID-based
        /// stack name.
        /// </summary>
        private readonly string _stack = "stack-" + Guid.NewGuid().ToString("N");

        private UserSettingsManager SignIn(string userName, bool appBlockBuilder = false)
        {
            AppStreamClientMetadataFactory.AwsAccountId = "123456789012";
            AppStreamClientMetadataFactory.StackName = _stack;
            AppStreamClientMetadataFactory.StartStreamingRequest = new StartStreamingRequest { UserName = userName, IsAppBlockBuilder = appBlockBuilder };
            // Configure runs after all the static metadata is set, and the same singleton is
            // returned for each user.
            UserSettingsManager.Instance.Configure();
            return UserSettingsManager.Instance;
        }

        [Fact]
        public void MediaAndDisplaySettings_AreRememberedPerUser_AndClearingMediaKeepsTheDisplay()
        {
            var alice = SignIn("alice");
            alice.SaveValue("RememberMediaSettings", "True");
            alice.SaveValue("WebcamStatus", "True");
            alice.SaveValue("MicrophoneStatus", "True");
            alice.SaveValue("LastAccessedWebcamName", "Desk camera");
            alice.SaveValue("DisplayResolution", "1920 x 1080");
            // An unknown key is also saved, and a later read of it yields an empty string.
            alice.SaveValue("NoSuchSetting", "x");

            var bob = SignIn("bob");
            // A second user sees defaults: False for the webcam and Adaptive for the resolution.
            Assert.Equal("False", bob.ReadValue("WebcamStatus"));
            Assert.Equal("Adaptive", bob.ReadValue("DisplayResolution"));
            Assert.Equal(string.Empty, bob.ReadValue("NoSuchSetting"));

            // Signing in again as the first user brings back what that user saved.
            alice = SignIn("alice");
            Assert.Equal("True", alice.ReadValue("WebcamStatus"));
            Assert.Equal("Desk camera", alice.ReadValue("LastAccessedWebcamName"));
            Assert.Equal("1920 x 1080", alice.ReadValue("DisplayResolution"));

            // As checked below, clearing resets the webcam and microphone flags to False but keeps
            // RememberMediaSettings and the display resolution.
            alice.ClearMediaSettings();
            alice = SignIn("alice");
            Assert.Equal("False", alice.ReadValue("WebcamStatus"));
            Assert.Equal("False", alice.ReadValue("MicrophoneStatus"));
            Assert.Equal("True", alice.ReadValue("RememberMediaSettings"));
            Assert.Equal("1920 x 1080", alice.ReadValue("DisplayResolution"));
        }

        [Fact]
        public void AppBlockBuilderSessions_LeaveTheRememberedSettingsAlone()
        {
            SignIn("carol").SaveValue("DisplayResolution", "1280 x 720");

            // A save made in an app block builder session does not replace the stored value, so
            // the normal session still reads 1280 x 720.
            SignIn("carol", appBlockBuilder: true).SaveValue("DisplayResolution", "800 x 600");

            Assert.Equal("1280 x 720", SignIn("carol").ReadValue("DisplayResolution"));
        }

        [Fact]
        public void Catalog_KeepsApplicationsInNameOrder_AndDropsDynamicOnes()
        {
            var catalog = new ObservableCollection<ApplicationCatalog>();
            // Names that differ only in case and dynamic entries are mixed in to test both
            // ordering and removal.
            foreach (var (name, dynamic) in new[] { ("notepad", false), ("Excel", true), ("calculator", false), ("Notepad", true), ("Word", false) })
            {
                catalog.SortedInsert(new ApplicationCatalog { DisplayName = name, IsDynamic = dynamic });
            }

            // The order ignores case, and of the two equal names the one inserted first, notepad,
            // stays ahead of Notepad.
            Assert.Equal(new[] { "calculator", "Excel", "notepad", "Notepad", "Word" }, catalog.Select(a => a.DisplayName));

            // Excel and Notepad, the dynamic entries, are removed, and the rest keep their order.
            catalog.RemoveAll(a => a.IsDynamic);
            Assert.Equal(new[] { "calculator", "notepad", "Word" }, catalog.Select(a => a.DisplayName));
        }
    }
}
