/*
 * Wraps a few user32 calls: HandleStartupArgs turns a jump-task command-line argument into a
 * registered window message broadcast to all top-level windows, and SetWindowFlash flashes a WPF
 * window. The registered message ids are looked up when the class is first used, and because
 * RegisterWindowMessage returns the same id for the same string in every process, a running
 * instance can recognize the broadcast.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using log4net;

namespace ViewerApp.Utils
{
    internal class WinApiHelper
    {
        /// <summary>
        /// Declared const rather than static readonly because HandleStartupArgs uses them as switch
        /// case labels, which need compile-time constants.
        /// </summary>
        public const string JUMP_TASK_QUIT_APP_ARGUMENT = "/QuitApp";
        public const string JUMP_TASK_DISCONNECT_ARGUMENT = "/Disconnect";
        
        private static readonly ILog Log = LogManager.GetLogger(typeof(WinApiHelper));

        public static readonly List<string> JumpTaskArgumentList = new List<string>() { JUMP_TASK_QUIT_APP_ARGUMENT, JUMP_TASK_DISCONNECT_ARGUMENT };

        public static readonly int HWND_BROADCAST = 0xffff;
        public static readonly int WM_SIZING = 0x0214;
        public static readonly int WM_ENTERSIZEMOVE = 0x0231;
        public static readonly int WM_EXITSIZEMOVE = 0x0232;

        public static readonly int WM_AS2_QUIT_APP = RegisterWindowMessage("WM_AS2_QUIT_APP");
        public static readonly int WM_AS2_DISCONNECT = RegisterWindowMessage("WM_AS2_DISCONNECT");

        [DllImport("user32")]
        public static extern bool PostMessage(IntPtr hwnd, int msg, int wparam, int lparam);

        [DllImport("user32")]
        public static extern int RegisterWindowMessage(string message);

        [DllImport("user32")]
        public static extern int FlashWindow(IntPtr hwnd, bool bInvert);

        public static void HandleStartupArgs(string startupArg)
        {
            Log.Info("Handling startup arg: " + startupArg);
            // Arguments other than the two jump-task values fall through the switch and are only
            // logged.
            switch (startupArg)
            {
                case JUMP_TASK_QUIT_APP_ARGUMENT:
                    Log.Info("Sending broadcast for WM_AS2_QUIT_APP");
                    // PostMessage queues the message without waiting, so this returns before any
                    // receiving window handles it.
                    PostMessage((IntPtr)HWND_BROADCAST, WM_AS2_QUIT_APP, 0, 0);
                    break;
                case JUMP_TASK_DISCONNECT_ARGUMENT:
                    Log.Info("Sending broadcast for WM_AS2_DISCONNECT");
                    PostMessage((IntPtr)HWND_BROADCAST, WM_AS2_DISCONNECT, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// Triggers a flash animation to be played on inputWindow
        /// </summary>
        public static void SetWindowFlash(Window inputWindow)
        {
            try 
            {
                var window = new WindowInteropHelper(inputWindow);
                // With bInvert true the window's flash state is toggled once rather than restored.
                FlashWindow(window.Handle, true);
            }
            catch (Exception exception)
            {
                Log.Error("Caught excepion while calling FlashWindow for " + inputWindow.Name, exception);
            }
        }

    }
}
