using System;
using AppStream.Cef.PortalEventArgs;
using AppStream.Utils;
using AppStream.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AppStream.Cef
{
    /// <summary>
    /// Implements the methods that the HTML page can call to communicate
    /// with the native client.
    /// </summary>
    public class NativeClientBrowserCommunicationDao
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(NativeClientBrowserCommunicationDao));

        private readonly CefSharp.Wpf.ChromiumWebBrowser _mainBrowser;

        /// <summary>
        /// StartStreamingEvent is fired when a client streaming is initiated.
        /// </summary>
        public event EventHandler<StartStreamingEventArgs> StartStreamingEvent;

        /// <summary>
        /// Event is fired to redirect to portal home page.
        /// </summary>
        public event EventHandler<RedirectToHomeEventArgs> RedirectToHomeEvent;

        /// <summary>
        /// Event is fired to start a catalog session.
        /// </summary>
        public event EventHandler<StartCatalogEventArgs> StartCatalogEvent;

        /// <summary>
        /// Constructs an object for communication between external page and client.
        /// </summary>
        /// <param name="mainBrowser">The main browser instance</param>
        public NativeClientBrowserCommunicationDao(CefSharp.Wpf.ChromiumWebBrowser mainBrowser)
        {
            _mainBrowser = mainBrowser;
        }

        /// <summary>
        /// Called when html page would like to request native client to proceed with 
        /// streaming. This method signals native client application to proceed with
        /// streaming and map the start-streaming request into various events
        /// so that other components will be notified.
        /// </summary>
        /// <param name="rawRequest">Start streaming request</param>
        public void StartStreaming(object rawRequest)
        {
            // A null request is logged and dropped, so no event fires.
            if (rawRequest == null)
            {
                Log.Error("Received null request in StartStreaming");
                return;
            }

            try
            {
                // The page's object arrives loosely typed. A JSON round trip maps it onto
                // StartStreamingRequest by property name.
                var jsonRequest = JsonConvert.SerializeObject(rawRequest);

                // Ignore null values so that fields not sent by the page keep their default values.
                var jsonSetting = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    ContractResolver = new DefaultContractResolver()
                };

                var startStreamingRequest = JsonConvert.DeserializeObject<StartStreamingRequest>(jsonRequest, jsonSetting);

                var args = new StartStreamingEventArgs
                {
                    StartStreamingRequest = startStreamingRequest
                };

                // Handlers run synchronously on this thread; their exceptions are also caught and
                // logged below.
                StartStreamingEvent?.Invoke(this, args);
            }
            catch (JsonException jsonEx)
            {
                Log.Error("JSON deserialization error in StartStreaming", jsonEx);
            }
            catch (Exception ex)
            {
                Log.Error("Unexpected error in StartStreaming", ex);
            }
        }

        /// <summary>
        /// Called when custom webView realizes there is a native catalog session.
        /// Fires the event so that the appropriate UI changes can be made.
        /// </summary>
        /// <param name="req">Start session request</param>
        public void StartNativeCatalog(StartCatalogRequest req)
        {
            var args = new StartCatalogEventArgs
            {
                StartCatalogRequest = req,
            };
            // The sender is the main browser, not this object as in StartStreaming.
            StartCatalogEvent?.Invoke(_mainBrowser, args);
        }

        /// <summary>
        /// Redirect to home page
        /// </summary>
        public void RedirectToHome()
        {
            var args = new RedirectToHomeEventArgs();
            RedirectToHomeEvent?.Invoke(_mainBrowser, args);
        }

        /// <summary>
        /// Close the webView and open the redirect url on default browser
        /// </summary>
        /// <param name="redirectUrl">Portal redirect url</param>
        public void RedirectToHomeWithUrl(string redirectUrl)
        {
            var args = new RedirectToHomeEventArgs();
            // Home redirect handlers run before the external browser is asked to open the URL.
            RedirectToHomeEvent?.Invoke(_mainBrowser, args);
            AppStreamUtils.OpenUrlInLocalBrowserConsumeException(redirectUrl);
        }
    }
}
