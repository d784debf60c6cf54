/*
 * Supplies CefSharp's request callbacks for the embedded browser, leaving nearly all at default
 * behavior and handling client certificate requests itself. When a server asks for a client
 * certificate, OnSelectClientCertificate reads the current user's personal store and keeps the
 * certificates valid now. It can narrow them to ones whose enhanced key usage includes client
 * authentication. It then auto-selects a single match, shows the Windows picker, or answers with
 * no certificate. The filtering switch is read once from AppConfigurationManager and cached in a
 * nullable field.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CefSharp;
using log4net;

namespace AppStream.Cef
{
    public class RequestHandler : IRequestHandler
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamBrowserUtils));

        /// <summary>
        /// Null until the first successful configuration read; afterwards it caches the result so
        /// the setting is queried only once.
        /// </summary>
        private bool? _isCertificateFilteringEnabled;

        private static Oid ENHANCED_KEY_USAGE = new Oid("2.5.29.37");
        private static Oid KEY_USAGE_CLIENT_AUTHENTICATION = new Oid("1.3.6.1.5.5.7.3.2");

        // Defaulted to TRUE unless explicitly disabled
        public bool EnableCertificateFiltering
        {
            // If the configuration read throws, the field stays null, so true is returned this
            // time and the read is retried on the next access.
            get
            {
                try
                {
                    if (!_isCertificateFilteringEnabled.HasValue)
                    {
                        _isCertificateFilteringEnabled = !AppConfigurationManager.Instance.IsCertificateFilteringDisabled();
                    }

                    return _isCertificateFilteringEnabled.Value;
                }
                catch (Exception e)
                {
                    Log.Warn("Error while reading EnableCertificateFiltering from registry", e);
                }
                return true;
            }
        }
        public bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }

        public bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
        {
            return true;
        }

        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port,
            string realm, string scheme, IAuthCallback callback)
        {
            // The callback is disposed unused and false returned, so no credentials are supplied
            // for the authentication challenge.
            callback.Dispose();
            return false;
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Null leaves each resource request to CefSharp's default handling.
            return null;
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture,
            bool isRedirect)
        {
            // Returning false lets every navigation proceed unchanged.
            return false;
        }

        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            callback.Dispose();
            return CefReturnValue.Continue;
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            callback.Dispose();
            // Returning false cancels the request on a certificate error; the callback is disposed
            // because it is never invoked.
            return false;
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl,
            WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request,
            IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port,
            X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            try
            {
                Log.Info("Client-side certificate requested by server");
                X509Certificate2Collection allCertificates;
                // Only the CurrentUser personal store is searched, opened read-only; its
                // collection is taken before the store is disposed.
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    allCertificates = store.Certificates;
                }
                // validOnly is false, so only the validity window is checked against local now,
                // not chain trust; a certificate that expired yesterday is dropped.
                X509Certificate2Collection validCertificates = allCertificates.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                X509Certificate2Collection userCertificates;

                // With filtering off, every time-valid certificate is offered, including ones
                // without a client-authentication usage.
                if (this.EnableCertificateFiltering)
                {
                    userCertificates = this.filterCertificates(validCertificates);
                }
                else
                {
                    userCertificates = validCertificates;
                }

                // Selecting null and returning true lets the connection continue without a
                // certificate instead of cancelling it.
                if (userCertificates.Count == 0)
                {
                    HandleClientCertificateSelectionError("No valid certificates found for user.", callback);
                    return true;
                }
                // Don't need to display the dialog if only one filtered certificate is available
                else if (userCertificates.Count == 1 && this.EnableCertificateFiltering)
                {
                    // Auto-selection needs filtering on; with filtering off, even a single
                    // certificate goes through the picker.
                    Log.Info("Only one valid certificate available for client-side authentication, auto-selecting it without displaying certificate-prompt");
                    callback.Select(userCertificates[0]);
                    return true;
                }
                // Cannot modify the buttons in the CertificateSelectionDialog and cannot immediately select the first certificate
                // (as we don't know if X509SelectionFlag is single or multiple until after the dialog has been closed)
                X509Certificate2Collection selectedCertificates = X509Certificate2UI.SelectFromCollection(
                        userCertificates, Properties.Resources.CertPickerDialogTitle, Properties.Resources.CertPickerDialogDescription,
                        X509SelectionFlag.SingleSelection);
                // A cancelled or empty picker result is handled like having no certificates: the
                // request proceeds without one.
                if (selectedCertificates.Count == 0)
                {
                    HandleClientCertificateSelectionError("No certificate was selected by user.", callback);
                    return true;
                }
                X509Certificate2 selectedCertificate = selectedCertificates[0];
                Log.Info("User certificate selection complete");
                callback.Select(selectedCertificate);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception: {ex}");
                HandleClientCertificateSelectionError("Exception encountered while trying to get user to select a certificate.", callback);
                // After the helper has answered with null, the callback is disposed and false is
                // returned, unlike the true returned on the other paths.
                callback.Dispose();
                return false;
            }
        }

        // Defaulting to no client-side certificate
        private void HandleClientCertificateSelectionError(string message, ISelectClientCertificateCallback callback)
        {
            // Every error path funnels here; Select(null) tells CEF to continue the handshake with
            // no client certificate.
            Log.Warn("Issues with client selecting certificate. " + message);
            callback.Select(null);
        }

        // Filtering off of EnhanceKeyUsage
        private X509Certificate2Collection filterCertificates(X509Certificate2Collection certificates)
        {
            // Builds a fresh collection; certificates with no extensions or no enhanced key usage
            // extension are never added.
            X509Certificate2Collection filteredCertificates = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in certificates)
            {
                if (cert.Extensions != null)
                {
                    foreach (X509Extension extension in cert.Extensions)
                    {
                        if (extension != null && ENHANCED_KEY_USAGE.Value.Equals(extension.Oid.Value))
                        {
                            X509EnhancedKeyUsageExtension enhancedKeyUsageExtension = ((X509EnhancedKeyUsageExtension) extension);
                            // The OID collection's string indexer returns null when the usage is
                            // absent; 1.3.6.1.5.5.7.3.2 is TLS client authentication, so a
                            // certificate listing only server authentication is skipped.
                            if (enhancedKeyUsageExtension.EnhancedKeyUsages[KEY_USAGE_CLIENT_AUTHENTICATION.Value] != null)
                            {
                                filteredCertificates.Add(cert);
                            }
                        }
                    }
                }
            }
            return filteredCertificates;
        }
    }
}
