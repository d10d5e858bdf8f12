/*
 * Exercises the UpdateClient service's HTTP API end to end. Each test starts a ServiceInstance
 * against the class-wide StubServersFixture and calls endpoints through service.Client. It then
 * checks the JSON answers, the files in the service's data folder (client.json, client.db) and
 * what reached the fixture's run folder (telemetry.jsonl, uploads). The fixture is shared by every
 * test in the class, so checks on its files filter by alias or allow extra entries. The catalog is
 * empty until the service has polled the update server, which is why catalog tests first wait
 * through WaitForCatalogAsync.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JALTENIA.UpdateClient.Service.Catalog;
using JALTENIA.UpdateClient.Service.Persistency;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The service's API jobs, asked the way its clients ask them, against the stand-in servers.
/// </summary>
public class ApiJobTests(StubServersFixture servers) : IClassFixture<StubServersFixture>
{
    [Fact]
    public async Task Catalog_Available_ShowsWhatTheUpdateServerOffers()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        // Waits until the first poll has filled the catalog; an earlier read would show no suites.
        var catalog = await WaitForCatalogAsync(service);

        var suite = Assert.Single(catalog.Suites); // "Grafika" has only a product without versions
        Assert.Equal("Kancelář", suite.Name);
        var editor = Assert.Single(suite.Products);
        // Permissions are kept at two levels: the product's here, and the branch's below.
        Assert.Equal(["TORVORIO.Editor"], editor.RequiredPermissions);
        // Built by appending /JALTENIA/Editor, with a forward slash, to the common application
        // data folder.
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/JALTENIA/Editor", editor.DefaultInstallationPath);
        var stable = editor.Branches.Single(b => b.Name == "stable");
        Assert.Equal(["TORVORIO.Editor.Stable"], stable.RequiredPermissions);
        // Versions come in this order and only the last, 1.2.0, carries the latest flag, shown as
        // "*".
        Assert.Equal(["1.0.0", "1.1.0", "1.2.0*"], stable.Versions.Select(v => v.Name + (v.IsLatest ? "*" : "")));
        // Products outside any suite are listed separately, in catalog.Products.
        Assert.Equal("Nástroj", Assert.Single(catalog.Products).Name);
    }

    [Fact]
    public async Task Catalog_Installed_ListsRecordsWhoseProductBranchAndVersionExist()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        var editor = (await WaitForCatalogAsync(service)).Suites[0].Products[0];
        var stable = editor.Branches.Single(b => b.Name == "stable");
        // Ids are assigned by the service's own database, so versions are looked up by name
        // instead of being hard-coded.
        int VersionId(string name) => stable.Versions.Single(v => v.Name == name).Id;

        // Rows go straight into the service's database; the using block disposes it before the API
        // reads the records.
        using (var db = await PersistencyDb.CreateFromFileAsync(new FileReference(Path.Combine(service.DataDir, "client.db"))))
        {
            // Expected below as installed 1.0.0, with 1.2.0 offered as new and a failed update
            // recorded.
            await db.InsertInstallationAsync(new InstallationRow(editor.Id, stable.Id, VersionId("1.0.0"), "/opt/editor", "", true, VersionId("1.2.0"), true, false));
            // Version 9999 does not exist, so this record must be left out of the installed list.
            await db.InsertInstallationAsync(new InstallationRow(editor.Id, stable.Id, 9999, "/opt/gone", "", false, null, false, false));
            // A product another backend server offered ("localhost" is another server than 127.0.0.1)
            var productId = await db.InsertProductAsync(new ProductRow(PersistencyDb.GetServerHash(new Uri("http://localhost/")), Guid.NewGuid(),
                "Cizí", "x.sh", "x.sh", "", "", false, false, "", true, 0, "", ""));
            // A branch and version under the foreign product, so that its installation record
            // resolves completely.
            var branchId = await db.InsertBranchAsync(new BranchRow(productId, Guid.NewGuid(), "main", true, ""));
            var versionId = await db.InsertVersionAsync(new VersionRow(branchId, Guid.NewGuid(), "3.0.0", true, true));
            // Expected below as a foreign-server entry with a failed repair and no new version.
            await db.InsertInstallationAsync(new InstallationRow(productId, branchId, versionId, "/opt/cizi", "", false, null, false, true));
        }

        var installed = await service.Client.GetFromJsonAsync<List<InstalledCatalogEntry>>("api/v1/catalog/installed");
        // Records keep insertion order. The /opt/gone row is dropped, and the foreign product
        // still appears, marked "other".
        Assert.Equal([$"Editor stable 1.0.0 /opt/editor new:{VersionId("1.2.0")} current updateFailed", "Cizí main 3.0.0 /opt/cizi new:- other repairFailed"],
            installed!.Select(e => $"{e.Name} {e.BranchName} {e.Version} {e.InstallationPath} new:{(e.IsNewVersionAvailable ? e.NewVersionId : "-")} "
                + $"{(e.IsFromCurrentServer ? "current" : "other")}{(e.HasUpdateFailed ? " updateFailed" : "")}{(e.HasRepairFailed ? " repairFailed" : "")}"));
        // The other server's product appears only among installed entries, never in the available
        // catalog.
        Assert.DoesNotContain((await service.Client.GetFromJsonAsync<AvailableCatalogResponse>("api/v1/catalog/available"))!.Products, p => p.Name == "Cizí");
    }

    [Fact]
    public async Task Options_UpdateIsWrittenToClientJsonAndReadBackWithoutRestart()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();

        // Every value is sent as a string; the kind chooses how it is converted, e.g. "15m"
        // becomes a TimeSpan.
        Assert.Equal(HttpStatusCode.OK, (await PutOptionAsync(service, "String", "ClientAlias", "pc-7")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await PutOptionAsync(service, "Boolean", "AutoInstallUpdates", "false")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await PutOptionAsync(service, "TimeSpan", "AutoUpdateCheckInterval", "15m")).StatusCode);
        // An unknown kind is rejected with 400 and writes nothing: the file below still holds
        // pc-7, not pc-8.
        var undefined = await PutOptionAsync(service, "Undefined", "ClientAlias", "pc-8");
        Assert.Equal(HttpStatusCode.BadRequest, undefined.StatusCode);

        // The keys are single flat properties containing a colon, not nested objects:
        // "UpdateClient:ClientAlias" is one name.
        var file = JsonNode.Parse(File.ReadAllText(Path.Combine(service.DataDir, "client.json")))!;
        Assert.Equal("pc-7", (string?)file["UpdateClient:ClientAlias"]);
        Assert.False((bool)file["UpdateClient:AutoInstallUpdates"]!);
        // The TimeSpan is stored in its standard form: 15 minutes as "00:15:00".
        Assert.Equal("00:15:00", (string?)file["UpdateClient:AutoUpdateCheckInterval"]);
        // The service picks up the changed file without a restart but not at once, so the read is
        // retried until it matches.
        await service.WaitUntilAsync(async () =>
        {
            var options = await service.Client.GetFromJsonAsync<JsonObject>("api/v1/options");
            return (string?)options!["UpdateClient:ClientAlias"] == "pc-7" && !(bool)options["UpdateClient:AutoInstallUpdates"]!
                && (string?)options["UpdateClient:AutoUpdateCheckInterval"] == "00:15:00";
        }, "Options read back", 10);
    }

    [Fact]
    public async Task Configuration_InsertsUpdatesReadsAndDeletes()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        var client = service.Client;

        (await client.PutAsync("api/v1/configuration?key=editor.db.host&value=db1", null)).EnsureSuccessStatusCode();
        (await client.PutAsync("api/v1/configuration?key=editor.db.port&value=5433", null)).EnsureSuccessStatusCode();
        (await client.PutAsync("api/v1/configuration?key=editor.db.port&value=6543", null)).EnsureSuccessStatusCode();
        // The second put on the same key overwrites the first: 5433 becomes 6543.
        Assert.Equal("6543", await client.GetStringAsync("api/v1/configuration/editor.db.port"));
        (await client.DeleteAsync("api/v1/configuration?key=editor.db.port")).EnsureSuccessStatusCode();

        // After the delete only the host entry remains.
        Assert.Equal(new Dictionary<string, string> { ["editor.db.host"] = "db1" },
            await client.GetFromJsonAsync<Dictionary<string, string>>("api/v1/configuration"));
        // Both requests are started before either is awaited; for the missing key both must answer
        // 404 with the same message.
        foreach (var missing in new[] { client.GetAsync("api/v1/configuration/editor.db.port"), client.DeleteAsync("api/v1/configuration?key=editor.db.port") })
        {
            var response = await missing;
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
            Assert.Equal("Configuration value with key 'editor.db.port' not found.", (string?)(await response.Content.ReadFromJsonAsync<JsonObject>())!["message"]);
        }
    }

    [Fact]
    public async Task Wizard_GivesAStepPerKnownProductWithStoredValuesOverDefaults()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        var catalog = await WaitForCatalogAsync(service);
        var editor = catalog.Suites[0].Products[0];
        var stable = editor.Branches.Single(b => b.Name == "stable");
        var tool = catalog.Products[0];
        (await service.Client.PutAsync("api/v1/configuration?key=editor.db.host&value=db.example", null)).EnsureSuccessStatusCode();

        // Two valid selections, one with an unknown product and one with an unknown branch of
        // Editor; the two unknown ones give no step.
        var response = await service.Client.PostAsJsonAsync("api/v1/wizard", new[]
        {
            new { ProductId = editor.Id, BranchId = stable.Id, VersionId = stable.Versions[0].Id },
            new { ProductId = tool.Id, BranchId = tool.Branches[0].Id, VersionId = tool.Branches[0].Versions[0].Id },
            new { ProductId = 9999, BranchId = stable.Id, VersionId = 1 },
            new { ProductId = editor.Id, BranchId = 9999, VersionId = 1 },
        });
        var wizard = (await response.Content.ReadFromJsonAsync<JsonObject>())!;

        var steps = wizard["steps"]!.AsArray();
        // A product inside a suite is named "suite - product"; a product outside any suite is
        // named on its own.
        Assert.Equal(["Kancelář - Editor", "Nástroj"], steps.Select(s => (string)s!["stepName"]!));
        Assert.Equal(["editor.db.host", "editor.db.port", "editor.user.name", "editor.features.sync"],
            steps[0]!["entries"]!.AsArray().Select(e => (string)e!["persistencyKey"]!));
        Assert.Equal("Port databáze", (string?)steps[0]!["entries"]![1]!["displayName"]);
        // The tool has no configuration entries but still gets a step.
        Assert.Empty(steps[1]!["entries"]!.AsArray());
        // The stored value db.example replaces the host's default; the other keys keep their
        // defaults.
        Assert.Equal("""{"editor.db.host":"db.example","editor.db.port":"5432","editor.user.name":"uzivatel","editor.features.sync":"true"}""",
            wizard["persistency"]!.ToJsonString());
    }

    [Fact]
    public async Task Telemetry_ExternalEventsReachTheUpdateServerWithTheirType()
    {
        // The alias marks this test's events, since telemetry.jsonl is shared with other tests
        // through the fixture.
        await using var service = await new ServiceInstance(servers, new() { ["ClientAlias"] = "pc-telemetry" }).StartAsync();

        (await service.Client.PostAsync("api/v1/telemetry/external", JsonContent("""{"$type":"PassportUsage","data":"obecná"}"""))).EnsureSuccessStatusCode();
        (await service.Client.PostAsync("api/v1/telemetry/external/passport-usage", JsonContent("""{"data":"přímá"}"""))).EnsureSuccessStatusCode();
        (await service.Client.PostAsync("api/v1/telemetry/external/passport-usage-extended", JsonContent("{}"))).EnsureSuccessStatusCode();

        // Only events carrying this test's alias are kept, which leaves out lines written by other
        // tests.
        var events = File.ReadAllLines(Path.Combine(servers.RunDir, "telemetry.jsonl")).Select(l => JsonNode.Parse(l)!)
            .Where(e => (string?)e["alias"] == "pc-telemetry").ToList();
        Assert.All(events, e => Assert.Equal("External", (string?)e["event"]));
        // The typed routes add $type from the route name, and an empty body gives only $type.
        // Relaxed escaping keeps the Czech letters literal for the comparison.
        Assert.Equal(["""{"$type":"PassportUsage","data":"obecná"}""", """{"$type":"PassportUsage","data":"přímá"}""", """{"$type":"PassportUsageExtended"}"""],
            events.Select(e => e["externalEvent"]!.ToJsonString(new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })));
    }

    [Fact]
    public async Task Authentication_InteractiveLogsInWithPasswordAndOut()
    {
        await using var service = await new ServiceInstance(servers, new() { ["AuthMethod"] = "Interactive" }).StartAsync();
        var client = service.Client;
        async Task<string> ChallengeAsync()
        {
            var status = (await client.GetFromJsonAsync<JsonObject>("api/v1/authentication/challenge"))!;
            // Joins method, authentication state and permissions into one line, e.g. "Interactive
            // false []".
            return $"{status["method"]} {status["isAuthenticated"]} {status["permissions"]!.ToJsonString()}";
        }

        Assert.Equal("Interactive false []", await ChallengeAsync());
        var wrong = await client.PostAsJsonAsync("api/v1/authentication/login", new { Username = "alice", Password = "spatne" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);
        // The failed login answers plain text with a numeric code, not JSON.
        Assert.Equal("4010 - Neplatné přihlašovací údaje", await wrong.Content.ReadAsStringAsync());

        (await client.PostAsJsonAsync("api/v1/authentication/login", new { Username = "alice", Password = "heslo123" })).EnsureSuccessStatusCode();
        // After login the permissions the auth server grants alice are listed; logout below
        // empties them again.
        Assert.Equal("""Interactive true ["TORVORIO.Editor","TORVORIO.Editor.Stable","TORVORIO.Admin"]""", await ChallengeAsync());
        (await client.DeleteAsync("api/v1/authentication/logout")).EnsureSuccessStatusCode();
        Assert.Equal("Interactive false []", await ChallengeAsync());
    }

    [Fact]
    public async Task Logs_AreUploadedListedAndRead()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();
        (await service.Client.PostAsync("api/v1/lease/echo?waitForCompletion=true", JsonContent("""{"message":"ahoj"}"""))).EnsureSuccessStatusCode();
        var client = service.Client;

        // Without a path the listing gives the root folders, checked here in order: Logs/ then
        // Leases/.
        var roots = (await client.GetFromJsonAsync<JsonArray>("api/v1/logs/files"))!.Select(n => (string)n!["path"]!);
        Assert.Equal(["Logs/", "Leases/"], roots);
        var serviceLogs = (await client.GetFromJsonAsync<JsonArray>("api/v1/logs/files?path=Logs/"))!;
        // The echo lease run just before, with waitForCompletion, has written exactly one lease
        // log.
        var leaseLog = Assert.Single((await client.GetFromJsonAsync<JsonArray>("api/v1/logs/files?path=Leases/"))!);
        Assert.Contains("Echo lease", await client.GetStringAsync("api/v1/logs/file?path=" + leaseLog!["path"]));
        // A path climbing out of Logs/ answers 404 even though client.json exists in the data
        // folder.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/v1/logs/file?path=Logs/../client.json")).StatusCode);
        // A root other than Logs/ or Leases/ also answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/v1/logs/files?path=Other/")).StatusCode);

        // The count is the service logs plus the one lease log: with 2 files under Logs/, the text
        // says 3.
        Assert.Equal($"Logy byly nahrány na server ({serviceLogs.Count + 1} souborů)", await client.GetStringAsync("api/v1/logs/upload"));
        var uploaded = Directory.GetFiles(Path.Combine(servers.RunDir, "uploads"), "*", SearchOption.AllDirectories).Select(Path.GetFileName);
        // The uploaded files must include every listed name; the shared uploads folder may also
        // hold files from other tests.
        Assert.Superset(serviceLogs.Select(n => (string?)n!["name"]).Append((string?)leaseLog["name"]).ToHashSet(), uploaded.ToHashSet());
    }

    [Fact]
    public async Task ServersDown_HealthSaysUnhealthy_TelemetryStillAnswers_LogUploadSaysSo()
    {
        // A free port with no listener, so every server address refuses connections; no fixture is
        // passed.
        var down = $"http://127.0.0.1:{ProgramProcess.GetFreePort()}/";
        await using var service = await new ServiceInstance(null, new()
        {
            ["AuthMethod"] = "Interactive", ["BackendServerUrl"] = down, ["StorageServerUrl"] = down, ["AuthServerUrl"] = down,
        }).StartAsync();

        var health = (await service.Client.GetFromJsonAsync<JsonObject>("health/live"))!;
        // Checks come in this order, and only the service's own check is healthy.
        Assert.Equal(["self Healthy", "uac Unhealthy", "gus Unhealthy", "gus-storage Unhealthy"],
            health["results"]!.AsArray().Select(r => $"{r!["name"]} {r["status"]}"));
        // Telemetry still answers 200 while the servers are down.
        Assert.Equal(HttpStatusCode.OK, (await service.Client.PostAsync("api/v1/telemetry/external/passport-usage", JsonContent("{}"))).StatusCode);
        var upload = await service.Client.GetAsync("api/v1/logs/upload");
        Assert.False(upload.IsSuccessStatusCode);
        // The failed upload answers a LogEvent whose message names the client log file and the
        // server address.
        Assert.Matches($"^Nahrání logu client-.*\\.log na server {down} selhalo$", LogEvent.Read(await upload.Content.ReadAsByteArrayAsync()).Message);
    }

    [Fact]
    public async Task Swagger_InDevelopmentDescribesTheControllers()
    {
        // Not chained with StartAsync, because the environment must be set before the service
        // starts.
        await using var service = new ServiceInstance(servers);
        service.ExtraEnvironment["ASPNETCORE_ENVIRONMENT"] = "Development";
        await service.StartAsync();

        var paths = (await service.Client.GetFromJsonAsync<JsonObject>("swagger/v1/swagger.json"))!["paths"]!.AsObject().Select(p => p.Key).ToList();
        // Every listed route must appear in the document, and the exception route must not.
        Assert.Superset(new HashSet<string> { "/api/v1/catalog/available", "/api/v1/catalog/installed", "/api/v1/options", "/api/v1/configuration/{key}",
            "/api/v1/wizard", "/api/v1/telemetry/external", "/api/v1/authentication/login", "/api/v1/lease/{kind}", "/api/v1/logs/upload" }, paths.ToHashSet());
        Assert.DoesNotContain("/api/v1/exception", paths);
    }

    [Fact]
    public async Task ExceptionHandler_AnswersALogEventWithTheErrorsStatus()
    {
        await using var service = await new ServiceInstance(servers).StartAsync();

        // A number where a string is expected fails deserialization; the handler answers 500 with
        // an "Unhandled exception:" LogEvent.
        var unhandled = await service.Client.PostAsync("api/v1/lease/echo", JsonContent("""{"message":5}"""));
        Assert.Equal(HttpStatusCode.InternalServerError, unhandled.StatusCode);
        Assert.StartsWith("Unhandled exception: The JSON value could not be converted to System.String. Path: $.message",
            LogEvent.Read(await unhandled.Content.ReadAsByteArrayAsync()).Message);

        // A known error keeps its own status, 404, and its message has no prefix.
        var structured = await service.Client.PostAsync("api/v1/lease/no-such-kind", JsonContent("{}"));
        Assert.Equal(HttpStatusCode.NotFound, structured.StatusCode);
        Assert.Equal("Unknown lease kind no-such-kind", LogEvent.Read(await structured.Content.ReadAsByteArrayAsync()).Message);
    }

    private static async Task<AvailableCatalogResponse> WaitForCatalogAsync(ServiceInstance service)
    {
        AvailableCatalogResponse? catalog = null;
        // Retried until the catalog has suites; the last answer read is the one returned.
        await service.WaitUntilAsync(async () =>
        {
            catalog = await service.Client.GetFromJsonAsync<AvailableCatalogResponse>("api/v1/catalog/available");
            return catalog!.Suites.Count > 0;
        }, "First catalog poll");
        return catalog!;
    }

    /// <summary>
    /// With two dollar signs, {{kind}}, {{key}} and {{value}} are filled in and single braces stay
    /// literal; the key is always prefixed with UpdateClient:.
    /// </summary>
    private static Task<HttpResponseMessage> PutOptionAsync(ServiceInstance service, string kind, string key, string value) =>
        service.Client.PutAsync("api/v1/options", JsonContent($$"""{"kind":"{{kind}}","key":"UpdateClient:{{key}}","value":"{{value}}"}"""));

    /// <summary>
    /// The explicit application/json type lets raw JSON text be bound like a serialized object.
    /// </summary>
    private static StringContent JsonContent(string json) => new(json, System.Text.Encoding.UTF8, "application/json");
}
