/*
 * Manages the local Grafana Alloy agent that scrapes this extension's metrics endpoint and sends
 * them on to a remote-write endpoint. Alloy's Windows installer runs silently into the install
 * folder, the configuration is written beside the program, and the Windows service is queried and
 * driven through sc.exe (query, start, stop). Settings (appSettings): Alloy.InstallDir,
 * Alloy.ServiceName, Alloy.InstallerPath, Alloy.ScPath, Alloy.MetricsUrl, Alloy.RemoteWriteUrl,
 * Alloy.RemoteWriteUser, Alloy.RemoteWritePassword; paths are relative to the application's folder.
 */
using Evbetix.RENVILIO.CentralAdministration.Contracts.ServiceContracts.Monitoring;
using Matrix42.Logging.Contracts;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Evbetix.RENVILIO.CentralAdministration.BizLogic.Monitoring
{
    /// <summary>
    /// The installing flag and the HttpClient are static, so the one-install-at-a-time rule holds
    /// across every instance.
    /// </summary>
    public class AlloyProvisioningService : IAlloyProvisioningService
    {
        /// <summary>
        /// GetStateAsync counts Alloy as installed only when this program file exists in
        /// InstallDir.
        /// </summary>
        private const string ProgramName = "alloy-windows-amd64.exe";
        private const string UninstallerName = "uninstall.exe";
        private const string ConfigurationName = "config.alloy";
        /// <summary>sc.exe's error code for a service that does not exist, which it prints as "FAILED 1060".</summary>
        private const int ServiceDoesNotExist = 1060;
        /// <summary>
        /// This is the upper bound for ControlServiceAsync's polling after a start or stop command.
        /// </summary>
        private static readonly TimeSpan ServiceWaitTimeout = TimeSpan.FromSeconds(30);
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// It is used as a 0/1 flag through Interlocked and Volatile. GetStateAsync reports it as
        /// an install in progress.
        /// </summary>
        private static int installing;
        private readonly ILog logger;

        public AlloyProvisioningService(ILog logger)
        {
            this.logger = logger;
        }

        private static string Setting(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// Example: with the base folder C:\App\ and a setting of ..\Alloy, the result is C:\Alloy.
        /// An absolute setting replaces the base, because Path.Combine drops the earlier parts.
        /// </summary>
        private static string LocalPath(string key) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Setting(key)));

        private static string InstallDir => LocalPath("Alloy.InstallDir");

        public async Task<AlloyInstallState> GetStateAsync(CancellationToken ct = default)
        {
            var isInstalled = File.Exists(Path.Combine(InstallDir, ProgramName));
            var status = await QueryServiceAsync(ct);
            // The install folder is reported only when the program exists. The service counts as
            // present whenever sc did not report error 1060.
            return new AlloyInstallState(isInstalled, isInstalled ? InstallDir : null, status != null, status, Volatile.Read(ref installing) == 1);
        }

        public async Task InstallOrUpgradeAsync(AlloyProvisioningRequest request, CancellationToken ct = default)
        {
            // Exchange returns the previous value, so a concurrent second call sees 1 and throws
            // without entering the try block. The flag is then reset only by the call that set it.
            if (Interlocked.Exchange(ref installing, 1) == 1)
                throw new InvalidOperationException("An Alloy install is already running.");
            try
            {
                // The installer runs first and the configuration is written afterwards, so the
                // generated file replaces whatever the installer left at that path.
                var configuration = Path.Combine(InstallDir, ConfigurationName);
                // NSIS takes /D last and unquoted.
                await RunAsync(LocalPath("Alloy.InstallerPath"), $"/S \"/CONFIG={configuration}\" /D={InstallDir}", ct, true);
                File.WriteAllText(configuration, BuildConfiguration());
                // The restart makes the service load the new configuration. It throws if the
                // service does not exist, and the flag is still cleared in finally.
                await RestartAsync(ct);
                logger.Debug("Alloy installed into " + InstallDir);
            }
            finally
            {
                Volatile.Write(ref installing, 0);
            }
        }

        public async Task UninstallAsync(bool silent = true, CancellationToken ct = default)
        {
            // Passing silent as false gives the uninstaller no arguments. A non-zero exit code
            // throws.
            await RunAsync(Path.Combine(InstallDir, UninstallerName), silent ? "/S" : "", ct, true);
        }

        public async Task RestartAsync(CancellationToken ct = default)
        {
            // Each step is skipped when the service is already in that state, so restarting a
            // stopped service only starts it.
            await StopAsync(ct);
            await StartAsync(ct);
        }

        public async Task StopAsync(CancellationToken ct = default)
        {
            await ControlServiceAsync("stop", ServiceControllerStatus.Stopped, ct);
        }

        public async Task StartAsync(CancellationToken ct = default)
        {
            await ControlServiceAsync("start", ServiceControllerStatus.Running, ct);
        }

        /// <summary>
        /// Sends an empty write with the configured credentials: the endpoint refuses wrong ones
        /// with 401 or 403.
        /// </summary>
        public async Task<bool> TestAuthAsync(CancellationToken ct = default)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Setting("Alloy.RemoteWriteUrl"))
            {
                Content = new ByteArrayContent(new byte[0])
            };
            // Example: user a and password b are sent as Basic YTpi, the Base64 of the UTF-8 text
            // a:b.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(Setting("Alloy.RemoteWriteUser") + ":" + Setting("Alloy.RemoteWritePassword"))));
            using (var response = await Http.SendAsync(request, ct))
            {
                // Any other status, including 400 or 500, counts as accepted credentials. Network
                // failures surface as exceptions instead of false.
                return response.StatusCode != HttpStatusCode.Unauthorized && response.StatusCode != HttpStatusCode.Forbidden;
            }
        }

        /// <summary>Scrapes the metrics URL and writes to the remote-write endpoint with Basic credentials.</summary>
        private static string BuildConfiguration()
        {
            var metrics = new Uri(Setting("Alloy.MetricsUrl"));
            // In this verbatim interpolated string, "" produces one quote and {{ }} produce
            // literal braces. The settings are inserted exactly as configured.
            return $@"prometheus.scrape ""evbetix"" {{
  targets      = [{{""__address__"" = ""{metrics.Authority}""}}]
  scheme       = ""{metrics.Scheme}""
  metrics_path = ""{metrics.AbsolutePath}""
  forward_to   = [prometheus.remote_write.evbetix.receiver]
}}

prometheus.remote_write ""evbetix"" {{
  endpoint {{
    url = ""{Setting("Alloy.RemoteWriteUrl")}""

    basic_auth {{
      username = ""{Setting("Alloy.RemoteWriteUser")}""
      password = ""{Setting("Alloy.RemoteWritePassword")}""
    }}
  }}
}}
";
        }

        /// <summary>Null when the service does not exist.</summary>
        private async Task<ServiceControllerStatus?> QueryServiceAsync(CancellationToken ct)
        {
            // Errors are not thrown here, because sc exits non-zero for a missing service. The
            // output is examined instead.
            var (exitCode, output) = await RunAsync(LocalPath("Alloy.ScPath"), "query " + Setting("Alloy.ServiceName"), ct, false);
            // This test comes before the exit code check, so a missing service gives null rather
            // than an exception.
            if (output.Contains("FAILED " + ServiceDoesNotExist))
                return null;
            // Example: the line STATE : 4 RUNNING yields 4, which casts to
            // ServiceControllerStatus.Running.
            var state = Regex.Match(output, @"STATE\s*:\s*(\d+)");
            if (exitCode != 0 || !state.Success)
                throw new InvalidOperationException("sc query failed: " + output);
            return (ServiceControllerStatus)int.Parse(state.Groups[1].Value);
        }

        /// <summary>Sends the command unless the service is already in the wanted state, then waits for it.</summary>
        private async Task ControlServiceAsync(string command, ServiceControllerStatus wanted, CancellationToken ct)
        {
            var status = await QueryServiceAsync(ct) ?? throw new InvalidOperationException("The Alloy service does not exist.");
            if (status == wanted)
                return;
            // A non-zero exit from sc throws here, before any waiting starts.
            await RunAsync(LocalPath("Alloy.ScPath"), command + " " + Setting("Alloy.ServiceName"), ct, true);

            var deadline = DateTime.UtcNow + ServiceWaitTimeout;
            // The service is polled every 250 ms, and the deadline is checked only after a poll
            // that still shows the wrong state. Cancellation ends the wait through Task.Delay.
            while (await QueryServiceAsync(ct) != wanted)
            {
                if (DateTime.UtcNow > deadline)
                    throw new System.TimeoutException($"The Alloy service did not reach {wanted}.");
                await Task.Delay(250, ct);
            }
        }

        private static async Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments, CancellationToken ct, bool throwOnError)
        {
            // Output redirection needs UseShellExecute off, and the Exited event is only raised
            // with EnableRaisingEvents set.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            // The task completes on Exited. A cancelled token cancels it instead, so the await
            // below throws TaskCanceledException.
            var exited = new TaskCompletionSource<bool>();
            process.Exited += (sender, e) => exited.TrySetResult(true);
            using (process)
            using (ct.Register(() => exited.TrySetCanceled()))
            {
                process.Start();
                // Reading starts before the wait, so the child process cannot block on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEndAsync();
                await exited.Task;
                process.WaitForExit();
                // The exception message carries the file name, the arguments and the captured
                // output for diagnosis.
                if (throwOnError && process.ExitCode != 0)
                    throw new InvalidOperationException($"{Path.GetFileName(fileName)} {arguments} failed with exit code {process.ExitCode}: {await output}");
                return (process.ExitCode, await output);
            }
        }
    }
}
