/*
 * Runs the service with the V1 migration arguments over a data folder seeded with a V1
 * configuration.json and State.db, then checks what the migration produced. CreateV1Service writes
 * a config with two server profiles and a chosen one. It also builds the V1 tables with two
 * installations, one of a product the catalog knows and one it lacks, plus one installation
 * setting and one global setting. The success test reads client.json, the installed catalog, the
 * service database, the renamed originals and MigrationReport.log. The failure test chooses a
 * profile missing from the list and checks that the command fails and leaves the V1 files in
 * place.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The V1 migration: `-v1to2-config=... -v1to2-apikey=...` before `service run`, with a V1 configuration.json and State.db
/// in the data folder and the server list served by the stand-in.
/// </summary>
public class MigrationTests(StubServersFixture servers) : IClassFixture<StubServersFixture>
{
    /// <summary>
    /// Ids of the two V1 installation rows; the migration report names them.
    /// </summary>
    private const string EditorInstallation = "0f3c1e52-52a4-4d8e-9d6e-0c3b7a1e2f01";
    private const string UnknownProductInstallation = "0f3c1e52-52a4-4d8e-9d6e-0c3b7a1e2f02";

    [Fact]
    public async Task Migration_MovesTheV1ConfigAndInstallationsIntoTheService()
    {
        await using var service = CreateV1Service("Zkušební");
        // The migration arguments are passed ahead of the service start.
        await service.StartAsync($"-v1to2-config={Path.Combine(service.DataDir, "configuration.json")}", "-v1to2-apikey=klic");

        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(service.DataDir, "client.json")))!;
        // The backend URL comes from the selected profile's Url.
        Assert.Equal(servers.GusUrl.ToString(), (string?)config["UpdateClient:BackendServerUrl"]);
        Assert.Equal("pc-v1", (string?)config["UpdateClient:ClientAlias"]);
        // UpdateRateHours 2 becomes the interval 02:00:00.
        Assert.Equal("02:00:00", (string?)config["UpdateClient:AutoUpdateCheckInterval"]);
        Assert.False((bool)config["UpdateClient:AutoInstallUpdates"]!);

        // Single: only the Editor installation is migrated; the unknown product's row fails.
        var installed = (await service.Client.GetFromJsonAsync<JsonArray>("api/v1/catalog/installed"))!.Single()!;
        Assert.Equal(("Editor", "stable", "1.1.0", "/opt/v1/editor"),
            ((string?)installed["name"], (string?)installed["branchName"], (string?)installed["version"], (string?)installed["installationPath"]));
        Assert.Equal(["editor.db.host=db.v1.local"], ServiceDb.Query(service, "SELECT key || '=' || value FROM InstallationConfiguration"));
        Assert.Equal(["editor.user.name=Jana"], ServiceDb.Query(service, "SELECT key || '=' || value FROM GlobalConfiguration"));

        // The originals end up renamed to .bak, so the .db and .json names are gone.
        Assert.Equal([true, true, false, false],
            new[] { "State.bak", "configuration.bak", "State.db", "configuration.json" }.Select(x => File.Exists(Path.Combine(service.DataDir, x))));
        var report = File.ReadAllText(Path.Combine(service.DataDir, "Logs", "MigrationReport.log"));
        Assert.Contains("[SUCCESS] Config migrated successfully", report);
        Assert.Contains($"[SUCCESS] Installation {EditorInstallation} migrated to 1", report);
        // The error names the product id from the row that could not be found.
        Assert.Contains($"[ERROR] Installation {UnknownProductInstallation} failed to migrate: Product with ID 11111111-2222-3333-4444-555555555555 not found", report);
    }

    [Fact]
    public async Task Migration_WithoutTheSelectedProfile_ReportsTheErrorAndChangesNothing()
    {
        // "Produkční" is not among the two profiles written by CreateV1Service.
        await using var service = CreateV1Service("Produkční");
        var (exitCode, output) = await service.RunCommandAsync($"-v1to2-config={Path.Combine(service.DataDir, "configuration.json")}",
            "-v1to2-apikey=klic", "service", "run", "--disable-self-update");

        Assert.True(exitCode == 1, output);
        // No alias in client.json and State.db still in place show that nothing was migrated.
        Assert.Null(JsonNode.Parse(File.ReadAllText(Path.Combine(service.DataDir, "client.json")))!["UpdateClient:ClientAlias"]);
        Assert.True(File.Exists(Path.Combine(service.DataDir, "State.db")));
        Assert.Contains("[ERROR] Old config file does not contain selected server profile - cannot migrate",
            File.ReadAllText(Path.Combine(service.DataDir, "Logs", "MigrationReport.log")));
    }

    /// <summary>
    /// A service whose data folder holds a V1 config selecting <paramref name="selectedProfile"/> (the profile
    /// "Zkušební" points at the stand-ins) and a V1 State.db with an Editor installation and one of an unknown product.
    /// </summary>
    private ServiceInstance CreateV1Service(string selectedProfile)
    {
        // The service fetches the V1 server list from the servers' Agent/MCP endpoint.
        var service = new ServiceInstance(servers, new() { ["V1ServerListUrl"] = new Uri(servers.GusUrl, "api/v1/Agent/MCP").ToString() });
        Directory.CreateDirectory(service.DataDir);
        File.WriteAllText(Path.Combine(service.DataDir, "configuration.json"), new JsonObject
        {
            ["UpdateUtility"] = new JsonObject
            {
                ["Server"] = selectedProfile,
                ["ServerProfiles"] = new JsonArray(
                    new JsonObject { ["Name"] = "Jiný", ["Url"] = "http://127.0.0.1:9/", ["StorageUrl"] = "http://127.0.0.1:9/" },
                    new JsonObject { ["Name"] = "Zkušební", ["Url"] = servers.GusUrl.ToString(), ["StorageUrl"] = servers.StorageUrl.ToString() }),
                ["ClientAlias"] = "pc-v1",
                ["UpdateRateHours"] = 2,
                ["AutoInstallUpdates"] = false,
            },
        }.ToJsonString());

        // Pooling=False makes disposing the connection release the file, so the service can later
        // rename State.db.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(service.DataDir, "State.db")};Pooling=False");
        connection.Open();
        // Only the installation, installation-configuration and global-configuration tables get
        // rows; the cache and wizard tables stay empty.
        using var command = new SqliteCommand(
            """
            CREATE TABLE InstallationRecords (Id TEXT, InstallationPath TEXT, ProductId TEXT, BranchId TEXT, Version TEXT, VendorSpec TEXT,
                LaunchArguments TEXT, IsUpdateAvailable INTEGER, Timestamp TEXT);
            CREATE TABLE ConfigurationRecords (Id TEXT, Key TEXT, Value TEXT);
            CREATE TABLE InstallationConfigurationRecords (Id TEXT, InstallationId TEXT, Key TEXT, Value TEXT);
            CREATE TABLE ProductCacheRecords (Id TEXT, ProductId TEXT, ProductName TEXT, ProductExecutable TEXT, ProductIcon TEXT,
                ProductAuthor TEXT, GlobalLaunchArguments TEXT, RequiresAdministrator INTEGER, Suite TEXT);
            CREATE TABLE BranchCacheRecords (Id TEXT, ProductId TEXT, BranchId TEXT, BranchName TEXT);
            CREATE TABLE WizardRecords (Id TEXT, BranchId TEXT, FileName TEXT, Format INTEGER);
            CREATE TABLE WizardVariableRecords (Id TEXT, WizardId TEXT, "Order" INTEGER, Key TEXT, DisplayName TEXT, DefaultValue TEXT,
                PersistenceId TEXT, Type INTEGER);
            INSERT INTO InstallationRecords VALUES
                (@editor, '/opt/v1/editor', '63dfbf29-0993-42a6-91f2-3fe09e3f7e22', '1a735525-5178-4f59-ae3e-21e611b48fda', '1.1.0', '', '',
                    0, '2024-05-01T10:00:00+00:00'),
                (@unknown, '/opt/v1/jiny', '11111111-2222-3333-4444-555555555555', '1a735525-5178-4f59-ae3e-21e611b48fda', '1.0.0', '', '',
                    0, '2024-05-01T10:00:00+00:00');
            INSERT INTO InstallationConfigurationRecords VALUES ('7a0d7d1c-1111-4c1e-8f0e-000000000001', @editor, 'editor.db.host', 'db.v1.local');
            INSERT INTO ConfigurationRecords VALUES ('7a0d7d1c-2222-4c1e-8f0e-000000000001', 'editor.user.name', 'Jana');
            """, connection);
        // Both installation ids are bound as parameters, matching the constants the report
        // assertions use.
        command.Parameters.AddWithValue("@editor", EditorInstallation);
        command.Parameters.AddWithValue("@unknown", UnknownProductInstallation);
        command.ExecuteNonQuery();
        return service;
    }
}
