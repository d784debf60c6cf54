/*
 * Finds the current user's certificates whose private keys live on a smart card, and derives the
 * provider, container, reader and card names for them through CryptoAPI and WinSCard. Each step
 * needs the output of the one before it. The certificate's key-provider property gives the CSP and
 * container names. Opening that container silently gives the reader name. The reader's ATR then
 * lets the smart card database name the card. Every native handle or buffer is acquired and
 * released within a single call, so the methods share no state.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using log4net;

namespace AppStream.Components.Helper
{
    /// <summary>
    /// Picks the user's smart card certificate and names the CSP, key container, reader and card
    /// that the smart card logon request carries.
    /// </summary>
    public static class SmartCardHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SmartCardHelper));

        private const uint CERT_KEY_PROV_INFO_PROP_ID = 2;
        private const uint PROV_RSA_FULL = 1;
        /// <summary>
        /// CRYPT_SILENT makes CryptAcquireContext fail rather than show provider UI such as a PIN
        /// prompt, so scanning the whole store stays silent.
        /// </summary>
        private const uint CRYPT_SILENT = 0x40;
        private const uint PP_SMARTCARD_READER = 43;
        private const uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// An unaware current state tells SCardGetStatusChange that the caller knows nothing of the
        /// reader, so it reports the present state instead of waiting for a change.
        /// </summary>
        private const uint SCARD_STATE_UNAWARE = 0;

        /// <summary>
        /// Mirrors the native wide-character reader state layout field by field. Unicode marshals
        /// szReader as the wide string that the W entry point expects. rgbAtr is marshalled inline
        /// as exactly 36 bytes, so it must be allocated at that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SCARD_READERSTATE
        {
            public string szReader;
            public IntPtr pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptAcquireContext(out IntPtr phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, byte[] pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// WinSCard functions return their status code directly, zero on success, so callers pass
        /// that code to Win32Exception instead of reading the last Win32 error.
        /// </summary>
        [DllImport("winscard.dll")]
        private static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern int SCardReleaseContext(IntPtr hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardGetStatusChangeW")]
        private static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Unicode, EntryPoint = "SCardListCardsW")]
        private static extern int SCardListCards(IntPtr hContext, byte[] pbAtr, IntPtr rgguidInterfaces, uint cguidInterfaceCount, char[] mszCards, ref uint pcchCards);

        /// <summary>
        /// Shows the time-valid certificates of the current user whose private key is on a smart card; null when none is chosen.
        /// </summary>
        public static X509Certificate2 SelectSmartCardCertFromUI()
        {
            var smartCardCertificates = new X509Certificate2Collection();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so only the validity dates are checked and no chain is
                // built; each candidate's key container is then opened to test for a reader.
                foreach (var certificate in store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false))
                {
                    if (IsOnSmartCard(certificate))
                    {
                        smartCardCertificates.Add(certificate);
                    }
                }
            }

            Log.Info($"Found {smartCardCertificates.Count} smart card certificates");
            // The picker opens even for an empty collection; cancelling yields an empty selection
            // and therefore null.
            var selected = X509Certificate2UI.SelectFromCollection(smartCardCertificates,
                Properties.Resources.SmartCardCertPickerDialogTitle, Properties.Resources.SmartCardCertPickerDialogDescription,
                X509SelectionFlag.SingleSelection);
            return selected.Count > 0 ? selected[0] : null;
        }

        /// <summary>
        /// The provider-name pointer is the structure's second field, one pointer past the start:
        /// byte 8 in a 64-bit process, byte 4 in a 32-bit one.
        /// </summary>
        public static string GetCSPNameFromCertificate(X509Certificate2 certificate) => GetKeyProvInfoString(certificate, IntPtr.Size);

        /// <summary>
        /// Offset 0 reads the first field, the key container name pointer.
        /// </summary>
        public static string GetContainerNameFromCertificate(X509Certificate2 certificate) => GetKeyProvInfoString(certificate, 0);

        public static string GetReaderName(string cspName, string containerName)
        {
            // Failing here, before the try, means CryptReleaseContext never runs on a provider
            // that was not acquired.
            if (!CryptAcquireContext(out var provider, containerName, cspName, PROV_RSA_FULL, CRYPT_SILENT))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Could not open key container of CSP {cspName}");
            }

            try
            {
                // The first call passes a null buffer and only reports the needed byte count; the
                // second fills a buffer of that size and sets length to the bytes written.
                uint length = 0;
                if (!CryptGetProvParam(provider, PP_SMARTCARD_READER, null, ref length, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"CSP {cspName} names no smart card reader");
                }

                var buffer = new byte[length];
                if (!CryptGetProvParam(provider, PP_SMARTCARD_READER, buffer, ref length, 0))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"CSP {cspName} names no smart card reader");
                }

                // The reader name comes back as a NUL-terminated byte string; for example a
                // 12-byte result holding an 11-character name and its terminator yields those 11
                // characters.
                return Encoding.Default.GetString(buffer, 0, (int)length).TrimEnd('\0');
            }
            finally
            {
                CryptReleaseContext(provider, 0);
            }
        }

        /// <summary>
        /// Names the card in the reader from its ATR, as the smart card database knows it.
        /// </summary>
        public static string GetCardName(string readerName)
        {
            // The context is user-scoped and is released in the finally block whatever happens
            // after this succeeds.
            var result = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var context);
            if (result != 0)
            {
                throw new Win32Exception(result, "Could not establish a smart card context");
            }

            try
            {
                // rgbAtr is created at 36 bytes to match the struct's SizeConst.
                var states = new[] { new SCARD_READERSTATE { szReader = readerName, dwCurrentState = SCARD_STATE_UNAWARE, rgbAtr = new byte[36] } };
                // A timeout of 0 returns at once; the call fills rgbAtr with the card's ATR, which
                // is then the lookup key for the card database.
                result = SCardGetStatusChange(context, 0, states, 1);
                if (result != 0)
                {
                    throw new Win32Exception(result, $"Could not read the card state of reader {readerName}");
                }

                uint length = 0;
                // This uses the same two-call pattern as the reader lookup, but the length counts
                // characters: first the size of the multi-string of matching card names, then the
                // names themselves.
                result = SCardListCards(context, states[0].rgbAtr, IntPtr.Zero, 0, null, ref length);
                if (result != 0)
                {
                    throw new Win32Exception(result, $"No known card in reader {readerName}");
                }

                var cards = new char[length];
                result = SCardListCards(context, states[0].rgbAtr, IntPtr.Zero, 0, cards, ref length);
                if (result != 0)
                {
                    throw new Win32Exception(result, $"No known card in reader {readerName}");
                }

                // A multi-string: the first name is the card's
                return new string(cards).Split('\0')[0];
            }
            finally
            {
                SCardReleaseContext(context);
            }
        }

        /// <summary>
        /// A null CSP name or any exception, such as a container that cannot be opened silently,
        /// means the certificate is excluded from the picker; failures are only logged at debug
        /// level.
        /// </summary>
        private static bool IsOnSmartCard(X509Certificate2 certificate)
        {
            try
            {
                var cspName = GetCSPNameFromCertificate(certificate);
                return cspName != null && !string.IsNullOrEmpty(GetReaderName(cspName, GetContainerNameFromCertificate(certificate)));
            }
            catch (Exception e)
            {
                Log.Debug($"Certificate {certificate.Thumbprint} is not on a smart card: {e.Message}");
                return false;
            }
        }

        // CRYPT_KEY_PROV_INFO begins with pwszContainerName and pwszProvName
        private static string GetKeyProvInfoString(X509Certificate2 certificate, int offset)
        {
            uint size = 0;
            // With a zero pointer the call only reports the property size; false means the
            // certificate has no key-provider property, which callers see as null.
            if (!CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, IntPtr.Zero, ref size))
            {
                return null;
            }

            // The property data holds the structure followed by the strings its pointers refer to,
            // so those pointers are valid only until the memory is freed below; the name is copied
            // into a managed string first.
            var keyProvInfo = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!CertGetCertificateContextProperty(certificate.Handle, CERT_KEY_PROV_INFO_PROP_ID, keyProvInfo, ref size))
                {
                    return null;
                }

                // PtrToStringUni returns null for a zero pointer, so an absent name also comes
                // back as null.
                return Marshal.PtrToStringUni(Marshal.ReadIntPtr(keyProvInfo, offset));
            }
            finally
            {
                Marshal.FreeHGlobal(keyProvInfo);
            }
        }
    }
}
