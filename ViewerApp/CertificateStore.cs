/*
 * Keeps a record of accepted certificates in a named Windows system store and stamps each one with
 * the time it was added, so entries expire after a fixed period. The extension methods turn a
 * certificate into an uppercase hex SHA-256 fingerprint, and IsCertificatePresent uses that
 * fingerprint to match a candidate against the stored entries. The constructor opens the store
 * handle that every public operation needs. If opening fails, the handle stays zero and those
 * operations do nothing. AddCertificate stamps the date property before copying the certificate
 * into the store, and IsCertificatePresent reads the stamp back while enumerating, deleting
 * entries that are too old.
 */
using System;
using System.Linq;
using System.Text;

using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ViewerApp
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Hashes the certificate's encoded bytes and writes each of the 32 digest bytes as two
        /// uppercase hex digits, giving a 64-character string. For example, a byte 0x0A becomes
        /// "0A", so plain string equality is enough to compare fingerprints.
        /// </summary>
        public static string GetCertHashString_SHA256(this X509Certificate2 cert)
        {
            byte[] hash;
            using (var sha256CSP = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                hash = sha256CSP.ComputeHash(cert.RawData);
            }

            return hash.Aggregate(string.Empty, (str, hashByte) => str + hashByte.ToString("X2"));
        }
        /// <summary>
        /// Gives the same fingerprint as the X509Certificate2 overload by reading the encoded bytes
        /// through GetRawCertData, so base-class instances can be compared with stored entries.
        /// </summary>
        public static string GetCertHashString_SHA256(this X509Certificate cert)
        {
            byte[] hash;
            using (var sha256CSP = new System.Security.Cryptography.SHA256CryptoServiceProvider())
            {
                hash = sha256CSP.ComputeHash(cert.GetRawCertData());
            }

            return hash.Aggregate(string.Empty, (str, hashByte) => str + hashByte.ToString("X2"));
        }
    }
    class CertificateStore : IDisposable
    {
        private const string StoreName = "DcvViewer";
        private bool disposed = false;
        private Logger logger = new Logger("");
        /// <summary>
        /// An entry counts as accepted for this long after its date stamp. For example, one stamped
        /// 31 days ago is deleted by IsCertificatePresent, while one stamped 29 days ago can still
        /// match.
        /// </summary>
        private static TimeSpan UserAcceptedCertificateValidity = TimeSpan.FromDays(30);
        /// <summary>
        /// Zero whenever the store is not open; every public method checks it before calling native
        /// code, and Close resets it so repeated closes do nothing.
        /// </summary>
        private IntPtr certStoreHandle = IntPtr.Zero;
        
        /* DCV Viewer needs to be able to track how much time is left before a certificate expires.
         * But, Windows does not have any built in way to save information about individual certificates.
         * To get around this, we created a certificate context property for this certificate that only our in-session client can generate.
         *  -- Using the DateTime API to get the current time would be untrustworthy, since if a user changes their system time,
         *     then any calculations on durations would be incorrect.
         *  
         * This manual manipulation is necessary because there is no C# implementation for managing certificate context properties. */
        private const uint CERT_DATE_STAMP_PROP_ID = 0x0000001B; // 27
        /// <summary>
        /// Mirrors the native length-and-pointer blob; sequential layout keeps the field order the
        /// native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CRYPTOAPI_BLOB
        {
            internal uint cbData;
            internal IntPtr pbData;
        };

        /* The PInvoke style signatures for the Crypt32 functions used in this class.
         * Documentation behind all of these methods can be found here https://learn.microsoft.com/en-us/windows/win32/api/_crypt32/ */
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CertOpenSystemStore(IntPtr hProv, string storeName);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, IntPtr pvData, ref uint pcbData);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, uint dwPropId, uint dwFlags, IntPtr pvData);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, uint dwAddDisposition, IntPtr ppStoreContext);
        /// <summary>
        /// Passing the previous context continues the enumeration after that entry; IntPtr.Zero
        /// starts at the first entry, and a zero result marks the end.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertFreeCertificateContext(IntPtr pCertContext);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool CertDeleteCertificateFromStore(IntPtr pCertContext);
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

        [DllImport("kernel32.dll")]
        static extern uint GetLastError();
        /// <summary>
        /// Add disposition passed to CertAddCertificateContextToStore; as its name states, a
        /// matching entry is replaced and its properties are inherited.
        /// </summary>
        const uint CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES = 5;

        public CertificateStore()
        {
            certStoreHandle = CertOpenSystemStore(IntPtr.Zero, StoreName);
            if (certStoreHandle == IntPtr.Zero)
            {
                logger.Error("Unable to open system store %s: %d", StoreName, GetLastError());
            }
        }

        /* This method reads the certificate's context property for when it was added to the certificate store. */
        private DateTime GetCerticateAddDate(X509Certificate certificate) {
            // MinValue is returned for a null certificate or an unreadable stamp, and
            // IsCertificatePresent treats that as far older than the validity window.
            DateTime result = DateTime.MinValue;
            if (certificate != null) {
                // A file time is a 64-bit value, so eight bytes hold the whole stamp; the array is
                // pinned so native code can write into it without the garbage collector moving it.
                byte[] data = new byte[8];
                GCHandle pinnedDataArray = GCHandle.Alloc(data, GCHandleType.Pinned);
                
                CRYPTOAPI_BLOB cryptApiBlob = new CRYPTOAPI_BLOB();
                cryptApiBlob.cbData = (uint)data.Length;
                cryptApiBlob.pbData = pinnedDataArray.AddrOfPinnedObject();

                GCHandle pinnedResultStruct = GCHandle.Alloc(cryptApiBlob, GCHandleType.Pinned);
                uint dataSize = (uint)data.Length;
                if (CertGetCertificateContextProperty(certificate.Handle, CERT_DATE_STAMP_PROP_ID, pinnedDataArray.AddrOfPinnedObject(), ref dataSize))
                {
                    // Turns the eight stored bytes back into a 64-bit file time and then a UTC
                    // DateTime, reversing the encoding written by SetCerticateAddDate.
                    result = DateTime.FromFileTimeUtc(BitConverter.ToInt64((byte[])pinnedDataArray.Target, 0));
                }
                else
                {
                    logger.Warn("Unable to retrieve CERT_DATE_STAMP_PROP_ID from certificate: %d", GetLastError());
                }

                // Both pinned handles are freed on every path; otherwise the buffers would stay
                // pinned and never be collected.
                pinnedResultStruct.Free();
                pinnedDataArray.Free();
            }

            return result;
        }
        /* This method sets the certificate's context property for when it is added to the certificate store. */
        private bool SetCerticateAddDate(X509Certificate certificate)
        {
            if (certificate != null)
            {
                byte[] currentTime = BitConverter.GetBytes(DateTime.Now.ToFileTimeUtc());

                GCHandle pinnedDataArray = GCHandle.Alloc(currentTime, GCHandleType.Pinned);

                CRYPTOAPI_BLOB cryptApiBlob = new CRYPTOAPI_BLOB();
                cryptApiBlob.cbData = (uint)currentTime.Length;
                cryptApiBlob.pbData = pinnedDataArray.AddrOfPinnedObject();

                // The blob is pinned too, because the native call receives a pointer to the blob,
                // which in turn points at the pinned byte array.
                GCHandle pinnedResultStruct = GCHandle.Alloc(cryptApiBlob, GCHandleType.Pinned);
                // The property is written on the certificate's own context, so it has to be set
                // before the context is copied into the store.
                if (!CertSetCertificateContextProperty(certificate.Handle, CERT_DATE_STAMP_PROP_ID, 0, pinnedResultStruct.AddrOfPinnedObject()))
                {
                    logger.Warn("Unable to set CERT_DATE_STAMP_PROP_ID on certificate: %d", GetLastError());
                    pinnedResultStruct.Free();
                    pinnedDataArray.Free();
                    return false;
                }
                pinnedResultStruct.Free();
                pinnedDataArray.Free();
                return true;
            }
            return false;
        }

        /* Removing expired certificates is done as a check in IsCertificatePresent due to the below note from Microsoft:
             -- >Certificates that have been expired for seven days or longer may be automatically removed by the operating system's certificate cleanup task. https://learn.microsoft.com/en-us/dotnet/api/system.security.cryptography.x509certificates.x509certificate2.notbefore?view=netframework-4.7.2#:~:text=Certificates%20that%20have%20been%20expired%20for%20seven%20days%20or%20longer%20may%20be%20automatically%20removed */
        public bool IsCertificatePresent(X509Certificate certificate)
        {
            bool result = false;
            if (certificate != null && certStoreHandle != IntPtr.Zero)
            {
                string certHash = certificate.GetCertHashString_SHA256();
                IntPtr privContext = CertEnumCertificatesInStore(certStoreHandle, IntPtr.Zero);
                // The loop does not stop at a match, so every entry is visited and each expired
                // one is purged in the same pass.
                while (privContext != IntPtr.Zero)
                {
                    X509Certificate2 privCert = new X509Certificate2(privContext);
                    // An entry with no readable stamp yields MinValue, so the difference far
                    // exceeds 30 days and the entry falls into the removal branch.
                    if (DateTime.UtcNow - GetCerticateAddDate(privCert) < UserAcceptedCertificateValidity)
                    {
                        if (privCert.GetCertHashString_SHA256() == certHash)
                        {
                            result = true;
                        }
                    }
                    else
                    {
                        RemoveCertificate(privCert);
                    }
                    privContext = CertEnumCertificatesInStore(certStoreHandle, privContext);
                }

            }
            return result;
        }

        public void RemoveCertificate(X509Certificate certificate)
        {
            if (certificate != null && certStoreHandle != IntPtr.Zero)
            {
                // CertDeleteCertificateFromStore releases the context it is handed, so a duplicate
                // is passed and the certificate object's own handle stays usable, including the
                // enumeration context in IsCertificatePresent.
                if (!CertDeleteCertificateFromStore(CertDuplicateCertificateContext(certificate.Handle)))
                {
                    logger.Warn("Unable to delete the certificate from the store: %d", GetLastError());
                }
            }
        }

        public void AddCertificate(X509Certificate certificate)
        {
            if (certificate != null && certStoreHandle != IntPtr.Zero)
            {
                // Stamping comes first so the copy in the store carries the add date that
                // IsCertificatePresent later checks.
                SetCerticateAddDate(certificate);

                if (!CertAddCertificateContextToStore(certStoreHandle, certificate.Handle, CERT_STORE_ADD_REPLACE_EXISTING_INHERIT_PROPERTIES, IntPtr.Zero))
                {
                    logger.Warn("Unable to add the certificate to the store: %d", GetLastError());
                }

            }
        }

        public void Close()
        {
            if (certStoreHandle != IntPtr.Zero)
            {
                CertCloseStore(certStoreHandle, 0);
                certStoreHandle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless; whatever the argument, the only work is
        /// closing the native store handle once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            Close();

            disposed = true;
        }
    }
}
