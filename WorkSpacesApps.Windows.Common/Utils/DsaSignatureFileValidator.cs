namespace WorkSpacesApps.Windows.Common.Utils
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using log4net;

    /// <summary>
    /// Validates a downloaded file against the DSA signature of the update feed, using the public key
    /// in the PEM file beside the program.
    /// The signature is the base64 DER DSA-SHA1 signature of the SHA-1 digest of the file
    /// (openssl dgst -sha1 -binary file | openssl dgst -sha1 -sign dsa_priv.pem | openssl enc -base64).
    /// </summary>
    public class DsaSignatureFileValidator : IFileValidator
    {
        /// <summary>
        /// File name of the DSA public key beside the program.
        /// </summary>
        public const string PublicKeyFileName = "dsa_pub.pem";

        private static readonly ILog _log = LogManager.GetLogger(typeof(DsaSignatureFileValidator));

        private readonly string _publicKeyPath;

        public DsaSignatureFileValidator()
            : this(Path.Combine(AppContext.BaseDirectory, PublicKeyFileName))
        {
        }

        internal DsaSignatureFileValidator(string publicKeyPath)
        {
            _publicKeyPath = publicKeyPath;
        }

        /// <inheritdoc />
        public bool Validate(string filePath, string expectedDsaSignature)
        {
            // Any failure counts as invalid, including a missing key file, an unreadable file or
            // bad base64.
            try
            {
                using (var dsa = DSA.Create())
                using (var stream = File.OpenRead(filePath))
                {
                    // The key is read on each call, so a replaced PEM takes effect without a
                    // restart.
                    dsa.ImportFromPem(File.ReadAllText(_publicKeyPath));
                    // The file is hashed first, and VerifyData then hashes that digest again with
                    // SHA-1. This matches the two dgst steps in the openssl command above.
                    var fileDigest = SHA1.HashData(stream);
                    // Trim drops a trailing newline or spaces from the feed value. A null
                    // signature throws and so gives false.
                    var signature = Convert.FromBase64String(expectedDsaSignature.Trim());
                    return dsa.VerifyData(fileDigest, signature, HashAlgorithmName.SHA1, DSASignatureFormat.Rfc3279DerSequence);
                }
            }
            catch (Exception e)
            {
                _log.Error($"Unable to verify the DSA signature of {filePath} with the public key {_publicKeyPath}", e);
                return false;
            }
        }
    }
}
