/*
 * End-to-end test that starts the built viewer assembly as a separate dotnet process under a
 * runtime config naming only the base framework. It sends one length-prefixed JSON connect message
 * on standard input. It then checks the exit code, the empty standard output and a line in the
 * viewer's log file. Everything written lives in a temporary folder that is deleted at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using AppStream.ExtensionSso;
using Xunit;

namespace Program.Tests.Viewer.Start
{
    public class RelayStartTests
    {
        /// <summary>
        /// Passed as the last command-line argument, after the viewer assembly path.
        /// </summary>
        private const string AllowedOrigin = "chrome-extension://oohmdhdmoeappifhkjbmhmjfgdgdjjmg/";

        // The README's start of the relay: the built viewer under a runtimeconfig naming only Microsoft.NETCore.App,
        // so that nothing of WPF can load. Here the UseExtensionSso registry switch is absent, so the relay answers "off".
        [Fact]
        public void Main_WithTheAllowedOrigin_RunsTheRelayWithoutWpf_AndAnswersSwitchedOff()
        {
            string viewer = typeof(ViewerApp.Program).Assembly.Location;
            string dir = Directory.CreateTempSubdirectory("viewer-relay-").FullName;
            try
            {
                string runtimeConfig = Path.Combine(dir, "relay.runtimeconfig.json");
                // The runtime config names only Microsoft.NETCore.App, so no other shared
                // framework is available to the process.
                File.WriteAllText(runtimeConfig,
                    "{\"runtimeOptions\":{\"tfm\":\"net10.0\",\"framework\":{\"name\":\"Microsoft.NETCore.App\",\"version\":\"10.0.0\"}}}");
                // DOTNET_HOST_PATH, when the test host sets it, points at the running dotnet.
                // Otherwise the dotnet found on the PATH is used.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // ArgumentList passes each item as a single argument, so paths containing spaces
                // need no quoting.
                foreach (string argument in new[] { "exec", "--runtimeconfig", runtimeConfig, viewer, AllowedOrigin })
                {
                    start.ArgumentList.Add(argument);
                }
                // The viewer's log files (LocalApplicationData) go to the test's folder.
                start.Environment["XDG_DATA_HOME"] = dir;

                using (Process relay = Process.Start(start))
                {
                    // The frame is a 4-byte length in the machine's byte order followed by the
                    // UTF-8 JSON. Each run uses a fresh session id.
                    byte[] connect = Encoding.UTF8.GetBytes("{\"type\":\"connect\",\"sessionId\":\"" + Guid.NewGuid().ToString("D") + "\"}");
                    relay.StandardInput.BaseStream.Write(BitConverter.GetBytes(connect.Length));
                    relay.StandardInput.BaseStream.Write(connect);
                    // Closing standard input marks the end of input, so the relay can finish after
                    // this one message.
                    relay.StandardInput.Close();
                    // Both output streams are read to their end before the exit wait below.
                    string answer = relay.StandardOutput.ReadToEnd();
                    string errors = relay.StandardError.ReadToEnd();

                    Assert.True(relay.WaitForExit(60000), "the relay did not exit");
                    Assert.True(ExtensionSsoRelay.ExitNotSupported == relay.ExitCode, $"exit code {relay.ExitCode}: {errors}");
                    Assert.Equal("", answer);
                }

                string logs = Path.Combine(dir, "Amazon", "AppStreamClient", "logs");
                // Assert.Single fails unless exactly one log file matches the pattern, and it
                // returns that file.
                string log = File.ReadAllText(Assert.Single(Directory.GetFiles(logs, "appstreamclient-*.log")));
                Assert.Contains("UseExtensionSso is off", log);
            }
            finally
            {
                // Runs whether or not the assertions passed, removing the config, the logs and the
                // folder.
                Directory.Delete(dir, true);
            }
        }
    }
}
