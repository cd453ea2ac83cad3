/*
 * Tests the update check against a local HTTP listener that returns a fixed manifest body. The
 * tray app finds the listener through an environment variable, while UpdateService is given its
 * URL directly. The tests cover three outcomes: a higher version leads to a question dialog with
 * the release notes, only a strictly higher version counts as available, and a non-JSON body
 * throws a SerializationException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using QuickLaunch.Services;
using Xunit;

namespace QuickLaunch.Tests
{
    public class UpdateTests
    {
        /// <summary>Answers every request on 127.0.0.1 with body until disposed.</summary>
        private sealed class ManifestServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public ManifestServer(string body)
            {
                // Binding port 0 lets the OS choose a free port; the probe is stopped so
                // HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                Url = $"http://127.0.0.1:{port}/sw/quicklaunch/update.php";
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                // Each request gets the same body, so a test can make several requests; the loop
                // runs until the listener is closed in Dispose.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        byte[] bytes = Encoding.UTF8.GetBytes(body);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Url { get; }

            public void Dispose()
            {
                listener.Close();
            }
        }

        private static string Manifest(string version)
        {
            return "{\"version\":\"" + version + "\",\"releaseNotes\":\"Nové ikony\",\"downloadUrl\":\"http://127.0.0.1/setup.exe\"}";
        }

        [Fact]
        public void Start_asks_about_a_higher_version_with_its_notes_and_No_keeps_running()
        {
            using var server = new ManifestServer(Manifest("99.1"));
            // The variable is cleared in the finally block, so it does not carry over into other
            // tests in the same process.
            Environment.SetEnvironmentVariable("QUICKLAUNCH_UPDATE_URL", server.Url);
            string question = null;
            try
            {
                // The third delegate answers the "Aktualizace" dialog with No and records its
                // text. The second delegate waits for that text, then checks that the tray icon is
                // still set, showing the app kept running.
                TrayApp.Run(TrayApp.NewFolder(), app =>
                {
                    app.WaitFor(() => question != null);
                    Assert.NotNull(app.Field<System.Windows.Forms.NotifyIcon>("notifyIcon").Icon);
                }, () => TrayApp.AnswerDialog("Aktualizace", "No", text => question = text));
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUICKLAUNCH_UPDATE_URL", null);
            }

            Assert.Equal("Je dostupná nová verze 99.1.\n\nNové ikony\n\nChcete ji stáhnout a nainstalovat?", question);
        }

        [Fact]
        public async Task An_update_is_available_only_for_a_higher_version_than_the_program_has()
        {
            Version running = typeof(UpdateService).Assembly.GetName().Version;
            var cases = new[]
            {
                (new Version(running.Major, running.Minor + 1).ToString(), true),
                ($"{running.Major}.{running.Minor}.{running.Build}", false),
                ("0.9", false)
            };

            foreach (var (version, expected) in cases)
            {
                using var server = new ManifestServer(Manifest(version));
                var result = await new UpdateService(server.Url).CheckAsync();
                Assert.Equal(expected, result.UpdateAvailable);
                // The manifest's version string should come back exactly as served.
                Assert.Equal(version, result.Manifest.Version);
            }
        }

        [Fact]
        public async Task A_manifest_that_cannot_be_read_throws()
        {
            // This body is not JSON, so reading the manifest has to fail.
            using var server = new ManifestServer("<html>not a manifest</html>");
            await Assert.ThrowsAnyAsync<SerializationException>(() => new UpdateService(server.Url).CheckAsync());
        }
    }
}
