/*
 * Runs the real service process through ServiceInstance against the class fixture's HTTP servers
 * and watches its background jobs from outside: through the service's HTTP API, its console
 * output, files under its data folder, and direct SQL on its client.db through ServiceDb. Settings
 * are changed mid-run with a PUT to api/v1/options, and each test then polls with WaitUntilAsync
 * for the effect instead of waiting a fixed time.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The background jobs of `service run` against the stand-in servers, with their intervals shortened in client.json.
/// </summary>
public class BackgroundJobTests(StubServersFixture servers) : IClassFixture<StubServersFixture>
{
    [Fact]
    public async Task CatalogPolling_FillsTheCacheAndFollowsAChangedBackendServerUrl()
    {
        // A one-second polling interval keeps the waits short.
        await using var service = await new ServiceInstance(servers, new() { ["DataPollingInterval"] = "00:00:01" }).StartAsync();
        await service.WaitUntilAsync(async () => (await AvailableProductIdsAsync(service)).Count == 2, "First poll");
        // The server offers three products, but only ids 1 and 2 are expected as available; the
        // third row, id 3, is stored yet stays out of the catalog.
        Assert.Equal([1, 2], await AvailableProductIdsAsync(service));

        // The same stand-in under another host name is another server to the cache: its products get rows of their own.
        await PutOptionAsync(service, "String", "UpdateClient:BackendServerUrl", $"http://localhost:{servers.GusUrl.Port}/");
        // The new server's products get ids 4 and 5, with its third product at 6, and the catalog
        // now shows only the current server's rows.
        await service.WaitUntilAsync(async () => (await AvailableProductIdsAsync(service)).SequenceEqual([4, 5]), "Poll of the new server");
        // The first server's rows remain: each name appears once per server in insertion order,
        // and wizards and their fields double too, two wizards and four fields per server.
        Assert.Equal(["Editor", "Nástroj", "Prohlížeč", "Editor", "Nástroj", "Prohlížeč"], ServiceDb.Query(service, "SELECT productName FROM Products"));
        Assert.Equal(["config/settings.json", "editor.ini", "config/settings.json", "editor.ini"], ServiceDb.Query(service, "SELECT fileName FROM Wizards"));
        Assert.Equal(8, ServiceDb.Query(service, "SELECT key FROM WizardFields").Count);
    }

    [Fact]
    public async Task AutoUpdate_ChecksEveryIntervalAndUpdatesWhenAllowedAndTheProgramIsNotRunning()
    {
        await using var service = await new ServiceInstance(servers, new()
        {
            ["DataPollingInterval"] = "00:00:01", ["AutoUpdateCheckInterval"] = "00:00:00", ["AutoInstallUpdates"] = false,
        }).StartAsync();
        await service.WaitUntilAsync(async () => (await AvailableProductIdsAsync(service)).Count == 2, "First poll");
        // Takes the first suite's first product, then its first branch and that branch's first
        // version, which the later asserts show is 1.0.0.
        var editor = (await service.Client.GetFromJsonAsync<JsonObject>("api/v1/catalog/available"))!["suites"]![0]!["products"]![0]!;
        var folder = Path.Combine(service.Root, "editor");
        // waitForCompletion makes the request return only once the install lease has finished, so
        // the installation exists before the checks begin.
        var install = await service.Client.PostAsJsonAsync("api/v1/lease/install?waitForCompletion=true", new
        {
            ProductId = (int)editor["id"]!, BranchId = (int)editor["branches"]![0]!["id"]!, Versionid = (int)editor["branches"]![0]!["versions"]![0]!["id"]!,
            InstallationPath = folder,
        });
        Assert.True(install.IsSuccessStatusCode, await install.Content.ReadAsStringAsync());

        // An interval of zero: no check lease beside the installation's.
        await Task.Delay(TimeSpan.FromSeconds(2));
        // The one file belongs to the installation lease; a check lease would add another.
        Assert.Single(Directory.GetFiles(Path.Combine(service.DataDir, "Leases")));

        await PutOptionAsync(service, "TimeSpan", "UpdateClient:AutoUpdateCheckInterval", "00:00:01");
        // With AutoInstallUpdates off, the check only flags the update, and the installed version
        // stays 1.0.0.
        await service.WaitUntilAsync(async () => (bool)(await InstalledAsync(service))["isNewVersionAvailable"]!, "Update check");
        Assert.Equal("1.0.0", (string?)(await InstalledAsync(service))["version"]);

        // A process whose first argument is the program's path counts as the program running.
        using var program = Process.Start("bash", ["-c", $"exec -a '{folder}/editor.sh' sleep 60"]);
        // Installing is now allowed, but the service must still skip while that process lives and
        // say so in its output.
        await PutOptionAsync(service, "Boolean", "UpdateClient:AutoInstallUpdates", "true");
        await service.WaitUntilAsync(() => Task.FromResult(service.Output.Contains("process is running")), "Update skipped for the running program");
        Assert.Equal("1.0.0", (string?)(await InstalledAsync(service))["version"]);

        program.Kill();
        // Once the process is gone, the next check installs the newer version, 1.2.0.
        await service.WaitUntilAsync(async () => (string?)(await InstalledAsync(service))["version"] == "1.2.0", "Update to 1.2.0");
    }

    [Fact]
    public async Task SelfUpdate_PutsTheOfferedClientInPlaceAndStops()
    {
        await using var service = new ServiceInstance(servers);
        // The service runs from a copy of the build output, so the self-update replaces files in
        // appDir and not in the test's own output folder.
        var appDir = Path.Combine(service.Root, "app");
        var outputDir = Path.GetDirectoryName(ProgramProcess.ServiceDll)!;
        foreach (var file in Directory.EnumerateFiles(outputDir, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(appDir, Path.GetRelativePath(outputDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // This ServiceInstance is never started; it only supplies paths and settings, which are
        // written to client.json here.
        Directory.CreateDirectory(service.DataDir);
        File.WriteAllText(Path.Combine(service.DataDir, "client.json"), JsonSerializer.Serialize(service.Settings));
        // UpdateClient__DataDir sets the configuration key UpdateClient:DataDir through the
        // environment, pointing the copied program at the prepared data folder.
        await using var process = ProgramProcess.Start(Path.Combine(appDir, Path.GetFileName(ProgramProcess.ServiceDll)), ["service", "run"],
            new Dictionary<string, string> { ["UpdateClient__DataDir"] = service.DataDir });

        // The program is expected to stop by itself with exit code 0 within 60 s; otherwise its
        // output is shown with the failure.
        Assert.True(await process.WaitForExitAsync(TimeSpan.FromSeconds(60)) == 0, process.Output);
        Assert.Contains("Self-update to version 2.1.0 in place, stopping the application", process.Output);
        Assert.Equal("2.1.0", File.ReadAllText(Path.Combine(appDir, "VERSION")).Trim());
    }

    [Fact]
    public async Task SessionRefresh_SignsTheServiceAccountInAndResetsWhenTheUserNameChanges()
    {
        await using var service = await new ServiceInstance(servers, new()
        {
            ["AuthMethod"] = "ServiceAccount", ["ServiceKey"] = "svc-key-1", ["Username"] = "svc-agent",
        }).StartAsync();
        await service.WaitUntilAsync(async () => (bool)(await ChallengeAsync(service))["isAuthenticated"]!, "Sign-in");
        Assert.Equal(["TORVORIO.Editor"], (await ChallengeAsync(service))["permissions"]!.AsArray().Select(x => (string?)x));

        await PutOptionAsync(service, "String", "UpdateClient:Username", "nikdo");
        // The service account's sign-in fails for nikdo, and the challenge must then report no
        // session and no permissions.
        await service.WaitUntilAsync(() => Task.FromResult(service.Output.Contains("Failed to authenticate user nikdo")), "Sign-in of the unknown user");
        var challenge = await ChallengeAsync(service);
        Assert.False((bool)challenge["isAuthenticated"]!);
        Assert.Empty(challenge["permissions"]!.AsArray());
    }

    [Fact]
    public async Task LeaseLogs_LandInTheLeasesFolderUnderTheLeaseId()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        var lease = await (await service.Client.PostAsJsonAsync("api/v1/lease/echo", new { Message = "ahoj" })).Content.ReadFromJsonAsync<JsonObject>();

        // The log sits under the data folder at Leases/<lease id>.log.
        var log = Path.Combine(service.DataDir, "Leases", $"{lease!["id"]}.log");
        await service.WaitUntilAsync(() => Task.FromResult(File.Exists(log) && File.ReadAllText(log).Contains("ahoj")), "Lease log");
    }

    private static async Task<List<int>> AvailableProductIdsAsync(ServiceInstance service)
    {
        var catalog = (await service.Client.GetFromJsonAsync<JsonObject>("api/v1/catalog/available"))!;
        // Products inside suites and loose products are merged into one sorted list of ids, so
        // their grouping and order do not affect the comparison.
        return catalog["suites"]!.AsArray().SelectMany(x => x!["products"]!.AsArray()).Concat(catalog["products"]!.AsArray())
            .Select(x => (int)x!["id"]!).Order().ToList();
    }

    private static async Task<JsonNode> InstalledAsync(ServiceInstance service) =>
        (await service.Client.GetFromJsonAsync<JsonArray>("api/v1/catalog/installed"))!.Single()!;

    private static async Task<JsonObject> ChallengeAsync(ServiceInstance service) =>
        (await service.Client.GetFromJsonAsync<JsonObject>("api/v1/authentication/challenge"))!;

    /// <summary>
    /// Kind names the value's type, as with String, TimeSpan and Boolean above; a non-success
    /// status throws.
    /// </summary>
    private static async Task PutOptionAsync(ServiceInstance service, string kind, string key, string value) =>
        (await service.Client.PutAsJsonAsync("api/v1/options", new { Kind = kind, Key = key, Value = value })).EnsureSuccessStatusCode();
}

/// <summary>
/// Reads the first column of a query on the service's database.
/// </summary>
internal static class ServiceDb
{
    public static List<string> Query(ServiceInstance service, string sql)
    {
        // With Pooling=False, disposing really closes the file, so no connection stays open beside
        // the running service.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(service.DataDir, "client.db")};Pooling=False");
        connection.Open();
        using var reader = new SqliteCommand(sql, connection).ExecuteReader();
        var rows = new List<string>();
        while (reader.Read())
            rows.Add(reader.GetValue(0).ToString()!);
        return rows;
    }
}
