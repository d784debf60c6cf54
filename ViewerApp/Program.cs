using System;
using System.Runtime.CompilerServices;
using AppStream.ExtensionSso;

namespace ViewerApp
{
    public static class Program
    {
        /// <summary>
        /// Application entry point.
        ///
        /// When launched as the Extension SSO relay, argv[0] is the origin
        /// and the relay is run. Otherwise fall through to the normal
        /// WPF startup. The return value becomes the process exit code.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // A detection failure is treated as a normal launch, never as a relay.
            bool isRelayLaunch;
            try
            {
                isRelayLaunch = ExtensionSsoProtocol.IsRelayLaunch(args);
            }
            catch (Exception)
            {
                // Unexpected detection failure: treat as normal launch.
                isRelayLaunch = false;
            }

            if (!isRelayLaunch)
            {
                return NormalStartup.Run();
            }

            // Reached only when IsRelayLaunch returned true, where args[0] holds the origin.
            return RunRelay(args[0]);
        }

        private static int RunRelay(string origin)
        {
            try
            {
                // The process is marked as the relay before the relay runs, and the relay talks
                // over standard input and output.
                ExtensionSsoProtocol.MarkRelayProcess();
                return ExtensionSsoRelay.Run(
                    origin,
                    Console.OpenStandardInput(),
                    Console.OpenStandardOutput());
            }
            catch (Exception)
            {
                // Any exception becomes this exit code instead of an unhandled crash.
                return ExtensionSsoRelay.ExitInternalError;
            }
        }
    }
}
