using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using log4net;

namespace AppStream.Utils
{
    /// <summary>
    /// Authenticode checks of installers before they are run (WinVerifyTrust, then the signer's organisation).
    /// </summary>
    internal static class AuthenticodeTools
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticodeTools));

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private static readonly Regex AmazonOrganization = new Regex(@"(^|,\s*)O=""?Amazon", RegexOptions.CultureInvariant);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint StructSize;
            public string FilePath;
            public IntPtr File;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint StructSize;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public UiChoice UIChoice;
            public RevocationCheckFlags RevocationChecks;
            public UnionChoice UnionChoice;
            public IntPtr FileInfoPtr;
            public StateAction StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public TrustProviderFlags ProvFlags;
            public UIContext UIContext;
            public IntPtr SignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        public static bool IsTrustedAndSignedByAmazon(string filePath)
        {
            return IsTrusted(filePath) && IsSignedByAmazon(filePath);
        }

        private static bool IsTrusted(string filePath)
        {
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(new WinTrustFileInfo
                {
                    StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    FilePath = filePath
                }, fileInfoPtr, false);
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                    UIChoice = UiChoice.NoUI,
                    RevocationChecks = RevocationCheckFlags.WholeChain,
                    UnionChoice = UnionChoice.File,
                    FileInfoPtr = fileInfoPtr,
                    StateAction = StateAction.Ignore,
                    ProvFlags = TrustProviderFlags.RecovationCheckChainExcludeRoot,
                    UIContext = UIContext.Execute
                };
                var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                if (result != 0)
                {
                    Log.Error($"Authenticode verification of {AppStreamUtils.GetMaskedFilePath(filePath)} failed: 0x{result:X8}");
                }
                return result == 0;
            }
            catch (Exception e)
            {
                Log.Error($"Unable to verify the Authenticode signature of {AppStreamUtils.GetMaskedFilePath(filePath)}", e);
                return false;
            }
            finally
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        private static bool IsSignedByAmazon(string filePath)
        {
            try
            {
                // The signer of an Authenticode-signed file has no loader in X509CertificateLoader.
#pragma warning disable SYSLIB0057
                var subject = X509Certificate.CreateFromSignedFile(filePath).Subject;
#pragma warning restore SYSLIB0057
                if (AmazonOrganization.IsMatch(subject))
                {
                    return true;
                }
                Log.Error($"{AppStreamUtils.GetMaskedFilePath(filePath)} is not signed by Amazon: {subject}");
                return false;
            }
            catch (Exception e)
            {
                Log.Error($"Unable to read the signer of {AppStreamUtils.GetMaskedFilePath(filePath)}", e);
                return false;
            }
        }
    }
}
