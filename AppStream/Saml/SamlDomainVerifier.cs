/*
 * Checks whether a URL's host fits one of seven EUC SSO host patterns, passed to
 * AppStreamUtils.IsValidDomain. Each partition suffix has a production and a pre-production
 * pattern, except amazonaws-us-gov.com, which has only production. A looser check looks for saml2
 * anywhere in a URL. Both methods turn any exception into false.
 */
using System;

namespace AppStream.Saml
{
    public static class SamlDomainVerifier
    {
        private static readonly log4net.ILog Log =
            log4net.LogManager.GetLogger(typeof(AppConfigurationManager));

        /// <summary>
        /// Production shape: an optional -fips after euc-sso, a region part that (.*) lets hold any
        /// characters, and a fixed suffix held at the end by \z.
        /// </summary>
        private const string EucProdDomainRegularExp =
            @"appstream2.euc-sso(?:-fips)?\.(.*)\.aws\.amazon\.com\z";

        private const string EucGovCloudProdDomainRegularExp =
            @"appstream2.euc-sso(?:-fips)?\.(.*)\.amazonaws-us-gov\.com\z";

        /// <summary>
        /// Pre-production also admits a dash-led stage label after euc-sso, as in
        /// appstream2.euc-sso-beta.us-east-1.aws.amazon.com.
        /// </summary>
        private const string EUCPreProdDomainRegularExp =
            @"appstream2.euc-sso(-(.*))?(?:-fips)?\.(.*)\.aws\.amazon\.com\z";

        private const string EucLCKProdDomainRegularExp =
            @"appstream2.euc-sso(?:-fips)?\.(.*)\.sc2shome\.sgov\.gov\z";

        private const string EUCLCKPreProdDomainRegularExp =
            @"appstream2.euc-sso(-(.*))?(?:-fips)?\.(.*)\.sc2shome\.sgov\.gov\z";

        private const string EucDCAProdDomainRegularExp =
            @"appstream2.euc-sso(?:-fips)?\.(.*)\.c2shome\.ic\.gov\z";

        private const string EUCDCAPreProdDomainRegularExp =
            @"appstream2.euc-sso(-(.*))?(?:-fips)?\.(.*)\.c2shome\.ic\.gov\z";

        /// <summary>
        /// Is valid Saml Domain
        /// </summary>
        /// <param name="url">url</param>
        /// <returns>true if valid otherwise false</returns>
        public static bool IsSamlDomain(string url)
        {
            try
            {
                // The Uri constructor throws on null, relative or malformed input; the catch
                // reports that as not a SAML domain.
                Uri uriResult = new Uri(url);
                return Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EUCPreProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EucProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EucGovCloudProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EUCLCKPreProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EucLCKProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EUCDCAPreProdDomainRegularExp) ||
                    AppStream.Utils.AppStreamUtils.IsValidDomain(uriResult.Host, EucDCAProdDomainRegularExp);
            }
            catch
            {
                Log.Info("Domain is not an EUC Saml Domain");
                return false;
            }
        }

        /// <summary>
        /// Is valid Eucs Saml Streaming Url
        /// </summary>
        /// <param name="url">url</param>
        /// <returns>true if valid otherwise false</returns>
        public static bool IsEucSamlStreamingUrl(string url)
        {
            try
            {
                // This is an ordinal, case-sensitive substring test over the whole URL, so saml2
                // in the host, path or query all count; a null url throws and is caught as false.
                return url.Contains("saml2");
            }
            catch
            {
                Log.Info("Not an AS2 Saml Streaming Url");
                return false;
            }
        }
    }
}
