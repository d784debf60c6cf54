/*
 * Asks the Windows trust API whether a file's Authenticode signature is valid. IsTrusted copies a
 * file-info struct into unmanaged memory, points a trust-data struct at it, and calls
 * WinVerifyTrust with the generic verify action; only a Success result yields true. Every other
 * result and any exception is logged and yields false, and the unmanaged block is released on
 * every path once it has been allocated.
 */
namespace WorkSpacesApps.Windows.Common.Utils
{
    using System;
    using System.Runtime.InteropServices;
    using log4net;

    /// <summary>
    /// Verifies the Authenticode signature of a file with WinVerifyTrust.
    /// </summary>
    public class AuthenticodeSignatureValidator
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(AuthenticodeSignatureValidator));

        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The sequential Unicode layout makes FilePath marshal as a pointer to a wide-character
        /// string.
        /// </summary>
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
            public WinTrustDataUIChoice UIChoice;
            public WinTrustDataRevocationChecks RevocationChecks;
            public WinTrustDataChoice UnionChoice;
            public IntPtr FileInfoPtr;
            public WinTrustDataStateAction StateAction;
            public IntPtr StateData;
            public string UrlReference;
            public WinTrustDataProvFlags ProvFlags;
            public WinTrustDataUIContext UIContext;
            public IntPtr SignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer, since the native function takes a pointer to the
        /// action ID.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WinTrustData data);

        /// <summary>
        /// Checks that the file carries a valid Authenticode signature from a trusted publisher.
        /// </summary>
        /// <param name="filePath">Path to the file.</param>
        /// <returns>True if the signature is valid and trusted.</returns>
        public bool IsTrusted(string filePath)
        {
            // StructSize comes from the marshaled layout, which differs between 32- and 64-bit
            // processes because of the IntPtr fields.
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath,
            };
            // The block is allocated before the try, so the finally below only runs once there is
            // a block to free.
            var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // fDeleteOld is false because the fresh block holds nothing to free; this call
                // puts a native copy of FilePath in the block, which DestroyStructure frees later.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                // With StateAction set to Ignore no verification state is kept, so no second
                // closing call is needed after the check.
                var data = new WinTrustData
                {
                    StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                    UIChoice = WinTrustDataUIChoice.None,
                    RevocationChecks = WinTrustDataRevocationChecks.WholeChain,
                    UnionChoice = WinTrustDataChoice.File,
                    FileInfoPtr = fileInfoPtr,
                    StateAction = WinTrustDataStateAction.Ignore,
                    ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot | WinTrustDataProvFlags.DisableMD2andMD4,
                    UIContext = WinTrustDataUIContext.Execute,
                };
                var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                if (result != WinVerifyTrustResult.Success)
                {
                    _log.Error($"Authenticode verification of {filePath} failed: {result}");
                }
                return result == WinVerifyTrustResult.Success;
            }
            catch (Exception e)
            {
                _log.Error($"Unable to verify the Authenticode signature of {filePath}", e);
                return false;
            }
            finally
            {
                // Frees the native copy of FilePath before the block itself; swapping these two
                // calls would read memory that has already been freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }
}
