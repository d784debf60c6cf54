/*
 * Sends a short burst of Escape key presses through a supplied input component. It also maps
 * Windows logon message and error codes to localized resource strings, with any unlisted code
 * falling back to an "unknown" message.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using DcvWpf;

namespace AppStream.Components.Helper
{
    public static class LoginControlHelper
    {
        /// <summary>
        /// Pause after each Escape press, so four presses span about 400 ms in total.
        /// </summary>
        static readonly int _escapeKeyDelayInMillis = 100;
        static readonly int _escapeKeyCount = 4;
        static readonly DCVShortcut _escapeShortcut = new DCVShortcut
        {
            { "Escape" }
        };

        static readonly ILog Log = LogManager.GetLogger(typeof(LoginControlHelper));

        /// <summary>
        /// Always completes with null, including on failure, because exceptions from the input
        /// component are logged as warnings and not rethrown.
        /// </summary>
        public static async Task<object> SendEscapeKeys(IInputComponent inputProcessor)
        {
            try {
                for (int i = 0; i < _escapeKeyCount; i++) {
                    inputProcessor.TriggerKeyboardShortcut(_escapeShortcut);
                    await Task.Delay(_escapeKeyDelayInMillis);
                }
            }
            catch (Exception ex) {
                Log.Warn("Error occurred while sending escape keys", ex);
            }
            return null;
        }

        // Logon message codes
        //   https://learn.microsoft.com/en-us/troubleshoot/windows/win32/event-logon-message-error-code#message-and-error-code
        public static string TranslateLogonMessageErrorCode(string errorCode) => errorCode switch
        {
            "1793" or "2305" => Properties.Resources.LoginErrorCode_AccountExpired,
            "1330" or "2309" => Properties.Resources.LoginErrorCode_PasswordExpired,
            "1331" or "2310" => Properties.Resources.LoginErrorCode_AccountDisabled,
            "1328" or "2311" => Properties.Resources.LoginErrorCode_TimeRestriction,
            "1329" or "2312" => Properties.Resources.LoginErrorCode_ComputerNotAllowed,
            "1326" or "2313" => Properties.Resources.LoginErrorCode_BadCredentials,
            _ => Properties.Resources.LoginErrorCode_Unknown
        };
    }
}
