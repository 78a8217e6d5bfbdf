/*
 * Runs the example web host as a separate process for a whole xunit collection and gives tests an
 * HTTP client pointed at its API base. The constructor saves the shipped licensing store, clears
 * the Alloy folders, launches the script in its own session and polls until the host answers.
 * Dispose stops the process group, writes the saved store back and clears the Alloy folders again,
 * so tests may change both freely.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evbetix.RENVILIO.Tests
{
    /// <summary>
    /// Starts the web host with the README's command (examples/WebHost/run.sh) and stops it after
    /// the collection; the shipped licensing store and the Alloy stand-ins' state are put back.
    /// </summary>
    public sealed class WebHostFixture : IDisposable
    {
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8085/api/Evbetix/") };
        public readonly string StoreFile = Path.Combine(TestPlatform.Root, "examples/store/licensing.json");
        private readonly string shippedStore;
        private readonly Process host;

        public WebHostFixture()
        {
            shippedStore = File.ReadAllText(StoreFile);
            RemoveAlloy();
            // setsid puts the script and everything it spawns in a new session whose group id is
            // this process id, and Dispose uses that id to signal them all together.
            host = new Process
            {
                StartInfo = new ProcessStartInfo("setsid", Path.Combine(TestPlatform.Root, "examples/WebHost/run.sh"))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                }
            };
            // Redirected output must be read, or a full pipe could block the host; these handlers
            // drain it and discard it.
            host.OutputDataReceived += (s, e) => { };
            host.ErrorDataReceived += (s, e) => { };
            host.Start();
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();

            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                try
                {
                    // A refused connection surfaces from .Result as an AggregateException and only
                    // means the host is not up yet. Polling runs once a second for at most five
                    // minutes and gives up early if the script exits.
                    if (Client.GetAsync("Licensing/IsDevSystem").Result.IsSuccessStatusCode)
                        break;
                }
                catch (AggregateException) { }
                if (host.HasExited || DateTime.UtcNow > deadline)
                    throw new InvalidOperationException("The web host did not start.");
                Thread.Sleep(1000);
            }
        }

        public async Task<string> Get(string path) => await (await Client.GetAsync(path)).Content.ReadAsStringAsync();

        public async Task<string> Post(string path, string json = "")
        {
            var response = await Client.PostAsync(path, new StringContent(json, System.Text.Encoding.UTF8, "application/json"));
            return await response.Content.ReadAsStringAsync();
        }

        private static void RemoveAlloy()
        {
            foreach (var folder in new[] { "examples/WebHost/App_Data/GrafanaLabs", "stubs/alloy/state" })
            {
                var path = Path.Combine(TestPlatform.Root, folder);
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
            }
        }

        public void Dispose()
        {
            Process.Start("kill", "-TERM -- -" + host.Id).WaitForExit();
            host.WaitForExit(30000);
            File.WriteAllText(StoreFile, shippedStore);
            RemoveAlloy();
        }
    }

    [CollectionDefinition("web host")]
    public class WebHostCollection : ICollectionFixture<WebHostFixture>
    {
    }
}
