/*
 * Loads a page in a CefSharp browser and clears its localStorage once loading stops, reporting the
 * outcome through a task that completes or is cancelled. ClearBrowserStorage wraps that load in a
 * ten-second timeout and logs failures instead of throwing. The cookie helpers use the global Cef
 * cookie manager: one deletes cookies, and the other clears CookieJar, enumerates Cef cookies with
 * a CefCookieVisitor, waits for the enumeration and publishes the cookies.
 */
using AppStream.Api.Auth;
using AppStream.Model;
using CefSharp;
using log4net;
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Threading;

namespace AppStream.Cef
{
    public static class AppStreamBrowserUtils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamBrowserUtils));

        /// <summary>
        /// ClearBrowserStorage uses this value twice, as the load timer interval and as the
        /// cancellation delay, both 10000 ms.
        /// </summary>
        private static readonly double storageClearLoadTimeoutMs = 10000; // 10 sec timeout

        /// <summary>
        /// Timeout for Cef cookie visit. Assuming this value includes first time initialization.
        /// </summary>
        private const int CookieVisitTimeoutMs = 10000; // 10 sec timeout for cookie visit

        /// <summary>
        /// The task completes with true on the first LoadingStateChanged event whose IsLoading is
        /// false, even if the clear failed. It is cancelled on timeout, on a null input, or if the
        /// handler throws; with no timeoutMillis, only the load event can finish it.
        /// </summary>
        public static Task LoadPageAndClearLocalStorageAsync(IWebBrowser browser, string address, double? timeoutMillis = null)
        {
            var tcs = new TaskCompletionSource<bool>();

            // The timer is created even without a timeout so the handler can test Enabled, which
            // is false on a timer that was never started.
            System.Timers.Timer loadTimeoutTimer = new System.Timers.Timer();
            if (timeoutMillis.HasValue)
            {
                loadTimeoutTimer.Interval = timeoutMillis.Value;
                loadTimeoutTimer.Elapsed += (sender, args) =>
                {
                    Log.Warn($"Async page load took longer than {timeoutMillis}ms. Cancelling task.");
                    loadTimeoutTimer.Stop();
                    loadTimeoutTimer.Dispose();
                    tcs?.TrySetCanceled();
                };
                loadTimeoutTimer.Start();
            }

            // The variable is assigned null first so the lambda can capture it and unsubscribe
            // itself.
            EventHandler<LoadingStateChangedEventArgs> handler = null;
            handler = new EventHandler<LoadingStateChangedEventArgs>(async (sender, args) =>
            {
                try
                {
                    if (!args.IsLoading)
                    {
                        Log.Info("Finished async load of " + address);
                        // Unsubscribing here means later navigations in the same browser do not
                        // run the clear again.
                        browser.LoadingStateChanged -= handler;
                        if (loadTimeoutTimer.Enabled)
                        {
                            loadTimeoutTimer.Stop();
                            loadTimeoutTimer.Dispose();
                        }

                        // Clear data stored by the current page after load if the load page is given
                        var currentAddress = args.Browser.MainFrame.Url;
                        // This is an exact string comparison, so if the page redirected or its URL
                        // differs by as little as a trailing slash, the clear is skipped and only
                        // a warning is logged.
                        if (currentAddress.Equals(address))
                        {
                            // A null or unsuccessful response is only logged, and the task still
                            // completes with true below.
                            var response = await browser.EvaluateScriptAsync("localStorage.clear();").ConfigureAwait(false);
                            if (response?.Success == true)
                            {
                                Log.Info("Successfully cleared localStorage");
                            }
                            else
                            {
                                Log.Warn("LocalStorage clear failed. Response message: " + response?.Message);
                            }
                        }
                        else
                        {
                            Log.Warn($"Browser Url {currentAddress} is not the same address for localStorage clear {address}.");
                        }
                        tcs?.TrySetResult(true);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Caught exception in LoadPageAsync LoadingStateChanged handler.", ex);
                    tcs?.TrySetCanceled();
                }
            });

            if (browser == null || address == null)
            {
                Log.Warn($"Attempting LoadPageAsync with null inputs. Returning cancelled task");
                tcs?.TrySetCanceled();
            }
            else
            {
                Log.Info("Browser async load of: " + address);
                browser.LoadingStateChanged += handler;
                browser.Load(address);
            }

            return tcs?.Task;
        }

        /// <summary>
        /// Errors, including the cancellation of a load that runs past 10000 ms, are caught and
        /// logged as warnings. The token given to Task.Run only stops the delegate from starting;
        /// once it is running, the load timer does the cancelling.
        /// </summary>
        public static async Task ClearBrowserStorage(IWebBrowser browser, string clearEndpoint)
        {
            if (String.IsNullOrEmpty(clearEndpoint))
            {
                Log.Warn("Attempting to clear browser storage with invalid endpoint. Returning");
                return;
            }

            try
            {
                var cancellationTokenSource = new CancellationTokenSource();
                cancellationTokenSource.CancelAfter(TimeSpan.FromMilliseconds(storageClearLoadTimeoutMs));
                await Task.Run(async () =>
                {
                    await LoadPageAndClearLocalStorageAsync(browser, clearEndpoint, storageClearLoadTimeoutMs);
                }, cancellationTokenSource.Token);
            }
            catch (Exception e)
            {
                Log.Warn("Error while clearing browser localStorage. Storage may still persist.", e);
            }
        }

        public static void ClearCefBrowserCookies()
        {
            CefSharp.Cef.GetGlobalCookieManager().DeleteCookies("", "");
        }

        /// <summary>
        /// Uses the global cookie manager and the 10-second CookieVisitTimeoutMs.
        /// </summary>
        public static bool RevisitAuthCookies(StartStreamingRequest req)
        {
            return RevisitAuthCookies(req, CefSharp.Cef.GetGlobalCookieManager(), CookieVisitTimeoutMs);
        }

        /// <summary>
        /// Returns false if enumeration could not start or did not finish within
        /// cookieVisitTimeoutMs. CookieJar is cleared first in every case, and PublishCookies runs
        /// only on success.
        /// </summary>
        internal static bool RevisitAuthCookies(StartStreamingRequest req, ICookieManager cookieManager, int cookieVisitTimeoutMs)
        {
            CookieJar.Clear();
            var cefCookieVisitor = new CefCookieVisitor();

            // A null ApiEndpoint visits every cookie; otherwise only cookies for that URL are
            // visited, HttpOnly ones included.
            var requestSubmitted = (req.ApiEndpoint == null)
                ? cookieManager.VisitAllCookies(cefCookieVisitor)
                : cookieManager.VisitUrlCookies(req.ApiEndpoint, true, cefCookieVisitor);

            if (!requestSubmitted)
            {
                Log.Warn("Cef cookie enumeration could not be started.");
                return false;
            }

            if (!cefCookieVisitor.WaitForAllCookies(cookieVisitTimeoutMs))
            {
                Log.Warn($"Timed out after {cookieVisitTimeoutMs}ms waiting for Cef cookie enumeration.");
                return false;
            }

            cefCookieVisitor.PublishCookies();
            return true;
        }
    }
}
