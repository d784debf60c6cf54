/*
 * Turns the command-line arguments into an AppStreamApplicationConfiguration, using Mono.Options
 * to recognize help, version and a protocol-streaming-url option. The URL option's callback runs
 * during parsing and stores the decoded URL, so the configuration is filled before the help and
 * version checks run. A null result means help, the version or a parse error was written to the
 * console instead.
 */
using log4net;
using Mono.Options;
using System;
using System.IO;
using System.Text;
using System.Reflection;

namespace AppStream
{
    public static class AppStreamCommandLineParser
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppStreamCommandLineParser));

        public static AppStreamApplicationConfiguration Parse(string[] args)
        {
            bool showHelp = false, showVersion = false;
            var commandLineConfiguration = new AppStreamApplicationConfiguration();

            // The bare strings become heading lines in the help output, and the empty strings
            // print blank separator lines.
            var p = new OptionSet()
                .Add("AppStreamClient.exe " + Assembly.GetExecutingAssembly().GetName().Version.ToString())
                .Add("Usage: AppStreamClient.exe [--protocol-streaming-url appstream:base64url]")
                .Add(string.Empty)
                .Add("h|help", @"Show this message and exit", v => showHelp = v != null)
                .Add("version", "Show application version", v => showVersion = v != null)
                .Add(string.Empty)
                .Add("protocol-streaming-url=", "AppStream streaming Url", v =>
                {
                    // Runs inside p.Parse; the trailing '=' in the prototype makes the value
                    // mandatory, so a missing value raises OptionException instead of reaching
                    // this callback.
                    Log.Info("Application invoked with custom protocol uri");
                    commandLineConfiguration.ProtocolStreamingUrl = ParseProtocolStreamingUrl(v);
                });
            try
            {
                // Unrecognized arguments come back from Parse and are ignored here rather than
                // treated as errors.
                p.Parse(args);

                // Help wins over version when both are given, and in either case the parsed URL is
                // discarded.
                if (showHelp)
                {
                    p.WriteOptionDescriptions(new StreamWriter(Console.OpenStandardOutput())
                    {
                        AutoFlush = true
                    });
                    return null;
                }

                if (showVersion)
                {
                    Console.WriteLine("AppStreamClient.exe " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    return null;
                }

                return commandLineConfiguration;
            }
            catch (OptionException e)
            {
                // output some error message
                Console.Write("AppStreamClient.exe:");
                Console.WriteLine(e.Message);
                Console.WriteLine();
                return null;
            }
        }
        
        private static string ParseProtocolStreamingUrl(string protocolStreamingUrl)
        {
            // Only the first two colon-separated parts are used: the scheme must match exactly,
            // case included, and the second part is Base64. Example: 'amazonappstream:aGk='
            // decodes to 'hi', and anything after a further colon is dropped.
            var strings = protocolStreamingUrl.Split(':');
            if (strings[0].Equals("amazonappstream"))
            {
                try
                {
                    // Input with no colon makes strings[1] throw, and the catch below also turns
                    // that into null.
                    var decodedBytes = Convert.FromBase64String(strings[1]);
                    return Encoding.UTF8.GetString(decodedBytes);
                }
                catch (Exception ex)
                {
                    //not a valid base64 encoding
                    Log.Warn("Received exception while parsing custom protocol streaming url" , ex);
                }
            }
            else
            {
                // A wrong scheme is logged and the value dropped; Parse still returns a
                // configuration whose URL is null.
                Log.Warn("The custom protocol streaming url has to start with protocol name amazonappstream");
            }
            //better not to throw an error but ignore the value at this point
            return null;
        }
    }
}
