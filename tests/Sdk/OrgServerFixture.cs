/*
 * Starts the OrgServer executable under mono on a free loopback port, records every line it writes
 * to standard output, and offers HTTP helpers against it plus ways to wait for or count output
 * lines. The constructor blocks until a line starting with "OrgServer listening" arrives, or
 * throws after 30 seconds with the output so far. Lines are added on the process reader's thread
 * and read on the test thread, so every access to the list takes its lock. Dispose kills the
 * process and waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Okta.Devices.SDK.Serialization;

namespace Security.Tests.Sdk
{
    /// <summary>
    /// Runs stubs/OrgServer on a free loopback port for the tests of a class, keeping its output.
    /// </summary>
    public sealed class OrgServerFixture : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();
        private readonly HttpClient http = new HttpClient();

        public OrgServerFixture()
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // right away so the server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            this.Url = $"http://127.0.0.1:{port}";
            var started = new ManualResetEventSlim();
            // The executable path is quoted so a base directory with spaces survives, and the port
            // is its argument; UseShellExecute must be false for standard output to be redirected.
            this.process = new Process
            {
                StartInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OrgServer.exe")}\" {port}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                },
            };
            this.process.OutputDataReceived += (sender, e) =>
            {
                lock (this.output)
                {
                    // A null Data, sent when the stream ends, is stored as an empty string, so
                    // list entries are never null for the Contains calls in WaitForLine and
                    // CountLines.
                    this.output.Add(e.Data ?? string.Empty);
                }

                // The ?. guards the null end-of-stream event and == true turns the nullable result
                // into a plain bool.
                if (e.Data?.StartsWith("OrgServer listening", StringComparison.Ordinal) == true)
                {
                    started.Set();
                }
            };
            this.process.Start();
            // Reading starts only after the handler is attached, so the listening line cannot be
            // missed.
            this.process.BeginOutputReadLine();
            if (!started.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new InvalidOperationException("OrgServer did not start: " + this.Output);
            }
        }

        public string Url { get; }

        public string Output
        {
            get
            {
                lock (this.output)
                {
                    return string.Join("\n", this.output);
                }
            }
        }

        /// <summary>
        /// The OTDT the org's enrollment page issues for the user.
        /// </summary>
        public async Task<string> IssueOtdt(string login)
        {
            var body = await this.Post($"{this.Url}/enroll/otdt?login={login}");
            // Takes the fourth piece after splitting on double quotes, which is the first quoted
            // value: for {"otdt":"abc"} the pieces are {, otdt, :, abc and }, giving abc.
            return body.Split('"')[3];
        }

        /// <summary>
        /// The body a browser posts to the device's loopback server, from the org's sign-in page.
        /// </summary>
        public async Task<DeviceChallengePostBody> MintChallenge(string login)
        {
            return OktaJsonObject.Deserialize<DeviceChallengePostBody>(System.Text.Encoding.UTF8.GetBytes(await this.Post($"{this.Url}/device-challenge/mint?login={login}")));
        }

        /// <summary>
        /// The user's phone approving the pushes sent to the user.
        /// </summary>
        public Task ApprovePush(string login)
        {
            return this.Post($"{this.Url}/push/approve?login={login}");
        }

        /// <summary>
        /// The last output line holding the text, waiting for it as the user waits for an SMS.
        /// </summary>
        public string WaitForLine(string text)
        {
            // Up to 200 tries 50 ms apart, about ten seconds; the lock is released before each
            // sleep so the reader thread can keep adding lines.
            for (var tries = 0; tries < 200; tries++)
            {
                lock (this.output)
                {
                    // Takes the last matching line, so a repeated message returns its newest
                    // occurrence.
                    var line = this.output.LastOrDefault(x => x.Contains(text));
                    if (line != null)
                    {
                        return line;
                    }
                }

                Thread.Sleep(50);
            }

            throw new TimeoutException($"OrgServer wrote no line with '{text}': " + this.Output);
        }

        public int CountLines(string text)
        {
            lock (this.output)
            {
                // Counts matches over everything the server has written since it started, across
                // all tests sharing the fixture.
                return this.output.Count(x => x.Contains(text));
            }
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            this.process.Dispose();
            this.http.Dispose();
        }

        /// <summary>
        /// Posts an empty body and throws HttpRequestException on a non-success status, so helpers
        /// never parse an error page.
        /// </summary>
        private async Task<string> Post(string url)
        {
            using (var response = await this.http.PostAsync(url, new StringContent(string.Empty)))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }
    }
}
