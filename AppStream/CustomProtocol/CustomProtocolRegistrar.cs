using System;
using AppStream.Utils;
using Microsoft.Win32;

namespace AppStream.CustomProtocol
{
    /// <summary>
    /// Registers and cleans up custom protocol for AppStream 2.0 client. This protocol is essential to support browser
    /// based authentication.
    /// </summary>
    public class CustomProtocolRegistrar
    {
        /// <summary>
        /// Register AppStream 2.0 client as default handler for amazonappstream:// protocol in users current profile
        /// (HKCU\SOFTWARE\Classes). All browsers including chromium embedded framework (cef) reads from the key to know
        /// registered url protocol handlers, therefore custom protocol registry must be performed before a cef browser
        /// instance is created.
        /// </summary>
        /// <param name="applicationLocation">absolute path to the appstream client executable.</param>
        /// <param name="exeFileName">name of the appstream client executable.</param>
        public static void RegisterAppStreamUriScheme(string applicationLocation, string exeFileName)
        {
            Validator.RequireNotNull(applicationLocation, nameof(applicationLocation));
            Validator.RequireNotNull(exeFileName, nameof(exeFileName));

            // CreateSubKey opens the key if it already exists, so registering again overwrites the
            // values in place.
            using (var amazonAppstreamScheme = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\amazonappstream"))
            {
                if (amazonAppstreamScheme == null)
                {
                    throw new InvalidOperationException(
                        @"Unable to create SOFTWARE\Classes\amazonappstream key while registering custom protocol");
                }

                // The "URL:" default value and an empty "URL Protocol" value are what mark a key
                // under Classes as a URL scheme handler.
                amazonAppstreamScheme.SetValue("", "URL:amazonappstream protocol");
                amazonAppstreamScheme.SetValue("URL Protocol", "");

                using (var amazonAppstreamSchemeDefaultIcon = amazonAppstreamScheme.CreateSubKey("DefaultIcon"))
                {
                    if (amazonAppstreamSchemeDefaultIcon == null)
                    {
                        throw new InvalidOperationException(
                            $@"Unable to create DefaultIcon key while registering custom protocol");
                    }

                    // This uses icon resource index 1 of the named executable.
                    amazonAppstreamSchemeDefaultIcon.SetValue("", $@"{exeFileName},1");
                }

                using (var amazonAppstreamSchemeShellOpenCommand =
                       amazonAppstreamScheme.CreateSubKey(@"shell\open\command"))
                {
                    if (amazonAppstreamSchemeShellOpenCommand == null)
                    {
                        throw new InvalidOperationException(
                            $@"Unable to create shell\open\command key while registering custom protocol");
                    }

                    amazonAppstreamSchemeShellOpenCommand.SetValue("",
                        $"\"{applicationLocation}\" --protocol-streaming-url \"%1\"");
                }
            }
        }

        /// <summary>
        /// Delete custom protocol registry keys for AppStream 2.0 client.
        /// </summary>
        public static void CleanupAppStreamUriScheme()
        {
            using (var classesRootKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Classes", true))
            {
                if (classesRootKey == null)
                {
                    throw new InvalidOperationException(@"Error while opening SOFTWARE\Classes key path");
                }

                // The key is opened only to check that it exists. Cleanup throws when nothing is
                // registered instead of doing nothing.
                using (var amazonAppstreamKey = classesRootKey.OpenSubKey("amazonappstream"))
                {
                    if (amazonAppstreamKey == null)
                    {
                        throw new InvalidOperationException(
                            "Error while opening amazonappstream key");
                    }

                    classesRootKey.DeleteSubKeyTree("amazonappstream");
                }
            }
        }
    }
}
