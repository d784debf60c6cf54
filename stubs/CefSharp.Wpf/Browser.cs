// Stand-in for the Chromium browser engine's core browser API (CefSharp): settings, initialization, browser, frame and event types.
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly ICookieManager GlobalCookieManager = new CookieManager();

        /// <summary>
        /// Starts nothing: the result only tells whether settings were passed, whereas CefSharp's
        /// Initialize starts the browser engine and returns whether that worked.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            return settings != null;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return GlobalCookieManager;
        }
    }

    public abstract class CefSettingsBase
    {
        public string BrowserSubprocessPath { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public string RootCachePath { get; set; }
        public string UserAgentProduct { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public interface IWebBrowser : IDisposable
    {
        event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        void Load(string url);
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public interface IBrowser : IDisposable
    {
        IFrame MainFrame { get; }
        bool IsDisposed { get; }
        bool IsSame(IBrowser that);
        void CloseBrowser(bool forceClose);
    }

    public interface IFrame
    {
        string Url { get; }
    }

    public interface IBrowserHost
    {
        void WasHidden(bool hidden);
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(IBrowser browser, bool isLoading)
        {
            Browser = browser;
            IsLoading = isLoading;
        }

        public IBrowser Browser { get; }
        public bool IsLoading { get; }
    }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode, string errorText, string failedUrl)
        {
            ErrorCode = errorCode;
            ErrorText = errorText;
            FailedUrl = failedUrl;
        }

        public CefErrorCode ErrorCode { get; }
        public string ErrorText { get; }
        public string FailedUrl { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(int httpStatusCode)
        {
            HttpStatusCode = httpStatusCode;
        }

        public int HttpStatusCode { get; }
    }

    public interface IJavascriptObjectRepository
    {
        event EventHandler<CefSharp.Event.JavascriptBindingEventArgs> ResolveObject;
        void Register(string name, object objectToBind, BindingOptions options);
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    public enum CefErrorCode
    {
        Failed = -2,
        Aborted = -3
    }

    /// <summary>
    /// Holds only Continue here, while CefSharp's enum also has Cancel and ContinueAsync.
    /// </summary>
    public enum CefReturnValue
    {
        Continue
    }

    /// <summary>
    /// This enum has no members here, and neither do the four below it; CefSharp's versions name
    /// statuses, dispositions, commands and flags.
    /// </summary>
    public enum CefTerminationStatus { }

    public enum UrlRequestStatus { }

    public enum WindowOpenDisposition { }

    public enum CefMenuCommand { }

    public enum CefEventFlags { }

    /// <summary>
    /// This interface is empty here, as are the next twelve, while CefSharp's declare members.
    /// </summary>
    public interface IRequest { }
    public interface IResponse { }
    public interface IResponseFilter { }
    public interface IResourceRequestHandler { }
    public interface ISslInfo { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IBrowserSettings { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }
    public interface IBrowserProcessHandler { }
    public interface IAuthCallback : IDisposable { }
    public interface IRequestCallback : IDisposable { }

    public interface ISelectClientCertificateCallback : IDisposable
    {
        void Select(X509Certificate2 certificate);
    }

    public interface IMenuModel
    {
        bool Clear();
    }
}
