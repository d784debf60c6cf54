/*
 * Runs an installer signature check in two steps: the shared WinVerifyTrust validator first, then
 * a look at the organisation named in the signing certificate's subject. A file passes only when
 * both steps agree, and any failure in the second step is logged and reported as false.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using log4net;
using WorkSpacesApps.Windows.Common.Utils;

namespace AppStream.Utils
{
    /// <summary>
    /// Authenticode checks of installers before they are run (WorkSpacesApps.Windows.Common's WinVerifyTrust validator, then the signer's organisation).
    /// </summary>
    internal static class AuthenticodeTools
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AuthenticodeTools));

        /// <summary>
        /// Matches an O= attribute at the start of the subject or right after a comma, with an
        /// optional quote, so text elsewhere in another attribute's value does not count.
        /// </summary>
        private static readonly Regex AmazonOrganization = new Regex(@"(^|,\s*)O=""?Amazon", RegexOptions.CultureInvariant);

        public static bool IsTrustedAndSignedByAmazon(string filePath)
        {
            // && short-circuits, so the signer's certificate is read only for files the validator
            // accepts.
            return new AuthenticodeSignatureValidator().IsTrusted(filePath) && IsSignedByAmazon(filePath);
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
                // Any exception while reading the signer counts as a failed check, not an error
                // passed on to the caller.
                Log.Error($"Unable to read the signer of {AppStreamUtils.GetMaskedFilePath(filePath)}", e);
                return false;
            }
        }
    }
}
