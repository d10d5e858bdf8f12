/*
 * Relays a repair or uninstall request for one installation to the running service over HTTP and
 * turns the outcome into exit code 0 or 1. After checking the options, it posts a JSON request to
 * the matching lease endpoint on localhost at the configured port, asking the service to wait for
 * completion. A non-success status raises an exception, which the catch block turns into a
 * failure.
 */
using Klukule.IO;
using System.Net.Http.Json;
using Microsoft.Extensions.Options;
using JALTENIA.UpdateClient.Service.Leases.Handlers;

namespace JALTENIA.UpdateClient.Service.Commands;

[Command("installer", "Proxy command used by windows to initiate uninstall or repair from control panel", Advertise = false)]
internal class WindowsProxyCommand : Command
{
    private readonly IOptionsMonitor<ClientSettings> _options;

    public WindowsProxyCommand(IOptionsMonitor<ClientSettings> options)
    {
        this._options = options;
    }


    [CommandLine("-AppId=", Required = true)]
    public int AppId { get; set; }

    [CommandLine("-Repair")]
    public bool Repair { get; set; }

    [CommandLine("-Uninstall")]
    public bool Uninstall { get; set; }

    public override async Task<int> ExecuteAsync(ILogger logger)
    {
        if (this.AppId <= 0)
        {
            logger.LogError("Invalid installation id specified");
            return 1;
        }
        
        // When both flags are set, only the repair runs, because Repair is checked first.
        if (!this.Repair && !this.Uninstall)
        {
            logger.LogError("No action specified");
            return 1;
        }
        
        using var client = new HttpClient();
        // CurrentValue is read at execution time, so the port must match the one the service was
        // started with; the connection uses plain HTTP.
        client.BaseAddress = new Uri($"http://localhost:{_options.CurrentValue.HttpPort}");

        try
        {
            if (this.Repair)
            {
                logger.LogInformation("Repairing installation {AppId}", this.AppId);
                var response = await client.PostAsJsonAsync(new Uri(client.BaseAddress, "/api/v1/lease/repair?waitForCompletion=true"), new RepairRequest()
                {
                    InstallationId = this.AppId,
                    StartAfterUpdate = false,
                    WaitProcessId = 0
                });
                // A non-2xx status throws HttpRequestException, which the catch below turns into
                // exit code 1.
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<RepairRequest>();
            }
            else if (this.Uninstall)
            {
                logger.LogInformation("Uninstalling installation {AppId}", this.AppId);
                var response = await client.PostAsJsonAsync(new Uri(client.BaseAddress, "/api/v1/lease/uninstall?waitForCompletion=true"), new UninstallRequest()
                {
                    InstallationId = this.AppId,
                    WaitProcessId = 0
                });
                // Same rule as for repair: any non-success status ends in the catch block.
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<UninstallRequest>();
            }

            logger.LogInformation("Operation completed successfully");
        }
        catch (Exception e)
        {
            // Any failure from the request, a failed lease or a reply that cannot be read ends with
            // exit code 1.
            logger.LogError(e, "Operation failed");
            return 1;
        }
        
        return 0;
    }
}
