/*
 * Runs the built service as its own process against the shared servers fixture and checks what
 * each command leaves behind. It covers the health answer and the new database, a second instance
 * that waits for the first, `configure` writing client.json for `service run` to read, and bad
 * arguments ending with exit code 1. Each test gets its own ServiceInstance with a fresh temp root
 * and port, so tests share only the servers.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The service's three commands, started as its users start them.
/// </summary>
public class ServiceCommandTests(StubServersFixture servers) : IClassFixture<StubServersFixture>
{
    [Fact]
    public async Task ServiceRun_AnswersHealthAndCreatesTheDatabase()
    {
        // StartAsync returns only once health/live answers with success, so the request below
        // cannot race the startup; disposal kills the process and deletes the temp root.
        await using var service = await new ServiceInstance(servers).StartAsync();

        var health = await service.Client.GetFromJsonAsync<JsonObject>("health/live");
        // Maps each check's name to its status; ToDictionary throws if a name repeats.
        var results = health!["results"]!.AsArray().ToDictionary(x => (string)x!["name"]!, x => (string)x!["status"]!);
        // The keys are compared as a sequence, so both the set of checks and their order count.
        Assert.Equal(["self", "uac", "gus", "gus-storage"], results.Keys);
        Assert.All(results.Values, status => Assert.Equal("Healthy", status));

        // The service finds this folder through the UpdateClient__DataDir variable that
        // ServiceInstance sets.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(service.DataDir, "client.db")}");
        await connection.OpenAsync();
        await using var command = new SqliteCommand("PRAGMA user_version;", connection);
        // SQLite hands integers back as long, so the expected value must be 9L; a boxed int 9
        // would not be equal.
        Assert.Equal(9L, await command.ExecuteScalarAsync());
    }

    [Fact]
    public async Task ServiceRun_SecondInstanceWaitsForTheFirst()
    {
        await using var first = await new ServiceInstance(servers).StartAsync();
        await using var second = new ServiceInstance(servers);
        // Not awaited, because its health wait cannot succeed while the first instance runs.
        var secondStart = second.StartAsync();

        // Polls the second's output through the first's wait helper, which also gives up early if
        // the first process exits.
        await first.WaitUntilAsync(() => Task.FromResult(second.Output.Contains("Another agent instance is already running")), "Second instance waiting");
        // The second has its own port, and nothing listens there yet, so the connection is
        // refused.
        await Assert.ThrowsAsync<HttpRequestException>(() => second.Client.GetAsync("health/live"));

        // Disposing twice is harmless: the process field is cleared and the root is deleted only
        // if it still exists.
        await first.DisposeAsync();
        // Completes only when the second instance answers health, which shows it went on once the
        // first was gone.
        await secondStart;
    }

    [Fact]
    public async Task Configure_WritesTheClientConfigThatServiceRunUses()
    {
        await using var service = new ServiceInstance(servers);
        // RunCommandAsync writes client.json from Settings only when the file is missing;
        // `configure` then rewrites it.
        var (exitCode, output) = await service.RunCommandAsync("configure", "-ClientId=pc1", $"-BackendUrl={servers.GusUrl}",
            "-AuthMethod=ServiceAccount", "-ServiceKey=svc-key-1", "-Username=svc-agent");

        // The process output is the failure message, so a failed run shows its log.
        Assert.True(exitCode == 0, output);
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(service.DataDir, "client.json")))!;
        // Keys in client.json are flat, colon-joined names, not nested objects.
        Assert.Equal("pc1", (string?)config["UpdateClient:ClientAlias"]);
        Assert.Equal("ServiceAccount", (string?)config["UpdateClient:AuthMethod"]);
        Assert.Equal("svc-key-1", (string?)config["UpdateClient:ServiceKey"]);

        // `service run` reads the same client.json; the options endpoint also shows Username,
        // which the file checks above left out.
        await service.StartAsync();
        var options = await service.Client.GetFromJsonAsync<JsonObject>("api/v1/options");
        Assert.Equal("pc1", (string?)options!["UpdateClient:ClientAlias"]);
        Assert.Equal("svc-agent", (string?)options["UpdateClient:Username"]);

        // Configured again with the default method, nothing of the service account is left.
        (exitCode, output) = await service.RunCommandAsync("configure", "-ClientId=pc1", $"-BackendUrl={servers.GusUrl}");
        Assert.True(exitCode == 0, output);
        config = JsonNode.Parse(File.ReadAllText(Path.Combine(service.DataDir, "client.json")))!;
        // A missing key reads as null from the JsonObject indexer, so null here means the key is
        // absent or holds JSON null.
        Assert.Equal(("Anonymous", null, null), ((string?)config["UpdateClient:AuthMethod"], config["UpdateClient:ServiceKey"], config["UpdateClient:Username"]));
    }

    [Theory]
    [InlineData(1, "Missing required argument -BackendUrl=", "configure", "-ClientId=pc1")]
    [InlineData(1, "Unknown authentication method \"Kerberos\"", "configure", "-ClientId=pc1", "-BackendUrl=http://127.0.0.1:9/", "-AuthMethod=Kerberos")]
    [InlineData(1, "Invalid installation id specified", "installer", "-AppId=0", "-Repair")]
    [InlineData(1, "No action specified", "installer", "-AppId=3")]
    public async Task Command_RejectsBadArguments(int expectedExitCode, string expectedLog, params string[] args)
    {
        // These cases need no servers, so the server URLs in Settings are written as null.
        await using var service = new ServiceInstance();
        var (exitCode, output) = await service.RunCommandAsync(args);

        Assert.Equal(expectedExitCode, exitCode);
        Assert.Contains(expectedLog, output);
    }
}
