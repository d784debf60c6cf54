// Stand-in for the Chromium browser engine's WPF settings (CefSharp.Wpf).
namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }
}
