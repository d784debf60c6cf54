/*
 * Opens a URL in a browser. A preferred browser name from a fixed set is mapped to its executable
 * and started with a new-tab argument. When no name is given or that launch fails, the URL goes to
 * the shell's default handler, but only if AppStreamUtils.IsValidUrl accepts it. Each route
 * reports success as a bool instead of throwing.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

public class BrowserLauncher
{
    private const string DEFAULT_BROWSER_KEY = "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice";
    private static readonly ILog Log = LogManager.GetLogger(typeof(BrowserLauncher));

    /// <summary>
    /// Returns false only when both routes fail or something throws outside them; a failed
    /// preferred launch is logged and falls through to the default browser.
    /// </summary>
    public bool LaunchUrlInOptimalBrowser(string url, string preferredBrowser = null)
    {
        Log.Debug("preferredBrowser parameter: " + (preferredBrowser ?? "null"));
        try
        {
            if (!string.IsNullOrEmpty(preferredBrowser))
            {
                Log.Info("Attempting to launch in preferred browser: " + preferredBrowser);
                if (LaunchInPreferredBrowser(url, preferredBrowser))
                {
                    Log.Info("Successfully launched in preferred browser: " + preferredBrowser);
                    return true;
                }
                Log.Warn("Failed to launch in preferred browser " + preferredBrowser + ", falling back to default browser");
            }
            Log.Info("Launching in default browser");
            return LaunchInDefaultBrowser(url);
        }
        catch (Exception ex)
        {
            Log.Error("Failed to launch browser: " + ex.Message, ex);
            return false;
        }
    }

    private string GetBrowserArguments(string browserName, string url)
    {
        // Quotes in the URL become %22 so the URL cannot close the quoted argument early, e.g. a"b
        // becomes a%22b.
        url = url.Replace("\"", "%22");
        // The name is matched in lower case; any name outside the four cases gets the bare URL
        // with no new-tab flag.
        switch (browserName.ToLower())
        {
            case "chrome":
                return "--new-tab \"" + url + "\"";
            case "firefox":
                return "-new-tab \"" + url + "\"";
            case "edge":
                return "--new-tab \"" + url + "\"";
            case "opera":
                return "--new-tab \"" + url + "\"";
            default:
                return url;
        }
    }

    private bool LaunchInDefaultBrowser(string url)
    {
        try
        {
            Log.Info("Launching URL in default browser");
            return LaunchWithDefaultHandler(url);
        }
        catch (Exception ex)
        {
            Log.Error("Failed to launch in default browser: " + ex.Message, ex);
            return false;
        }
    }

    private bool LaunchWithDefaultHandler(string url)
    {
        // Only URLs accepted by IsValidUrl are handed to the shell; anything else returns false
        // without starting a process.
        if (!AppStream.Utils.AppStreamUtils.IsValidUrl(url))
        {
            Log.Warn("Refusing to launch non-web URL with default handler");
            return false;
        }
        var psi = new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true
        };
        Process.Start(psi);
        Log.Info("Successfully launched URL with default handler");
        return true;
    }

    private bool LaunchInPreferredBrowser(string url, string preferredBrowser)
    {
        Log.Info("LaunchInPreferredBrowser called with preferredBrowser: " + preferredBrowser);
        Dictionary<string, string> browserExecutables = new Dictionary<string, string>
        {
            { "Chrome", "chrome.exe" },
            { "Firefox", "firefox.exe" },
            { "Edge", "msedge.exe" },
            { "Opera", "opera.exe" }
        };
        // Keys are case-sensitive, so Chrome matches but chrome does not; an unknown name returns
        // false, and the caller then falls back to the default browser.
        if (!browserExecutables.ContainsKey(preferredBrowser))
        {
            Log.Warn("Unknown preferred browser: " + preferredBrowser);
            return false;
        }
        string executablePath = browserExecutables[preferredBrowser];
        Log.Info("Mapped preferredBrowser to executable: " + executablePath);
        try
        {
            // FileName is a bare executable name that the shell must locate; if it cannot,
            // Process.Start throws and the method returns false.
            var psi = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = GetBrowserArguments(preferredBrowser, url),
                UseShellExecute = true
            };
            Process.Start(psi);
            Log.Info("Successfully launched " + preferredBrowser);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Failed to launch preferred browser " + preferredBrowser + ": " + ex.Message, ex);
            return false;
        }
    }
}
