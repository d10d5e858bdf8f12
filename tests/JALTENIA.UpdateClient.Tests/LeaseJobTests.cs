/*
 * End-to-end tests of the lease endpoints against one running service, plus unit tests of
 * LeaseManager scheduling. LeaseServiceFixture starts the servers and the service once for the
 * class, with a recording xdg-open first on PATH and a one-second catalog poll. It waits until the
 * catalog lists 1.2.0 and keeps the product, branch and version ids the requests need. Each
 * LeaseJobTests test installs into a fresh folder through the install lease and then drives
 * another lease kind over HTTP. Some also watch the IPC hub through IpcClient. They check files,
 * the installed catalog, client.db and telemetry. LeaseManagerRuleTests drive LeaseManager
 * directly with a clock the test advances and a handler that holds each echo until released.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JALTENIA.UpdateClient.Service.Catalog;
using JALTENIA.UpdateClient.Service.Ipc;
using JALTENIA.UpdateClient.Service.Leases;
using JALTENIA.UpdateClient.Service.Leases.Handlers;
using Klukule.IO;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The stand-ins and one running service shared by the lease jobs; each job installs into a folder of its own. The
/// open-folder job finds a recording stand-in for the freedesktop opener first on the service's PATH.
/// </summary>
public sealed class LeaseServiceFixture : IAsyncLifetime
{
    public StubServersFixture Servers { get; } = new();
    public ServiceInstance Service { get; private set; } = null!;
    public string Root { get; } = Directory.CreateTempSubdirectory("jaltenia-leases-").FullName;
    /// <summary>
    /// The file the recording opener writes next to itself in bin.
    /// </summary>
    public string OpenedFile => Path.Combine(Root, "bin/opened.txt");
    public int EditorId { get; private set; }
    public int StableId { get; private set; }
    /// <summary>
    /// Maps a version name to its catalog id for the stable branch; filled in InitializeAsync.
    /// </summary>
    public Dictionary<string, int> Versions { get; } = [];

    public async Task InitializeAsync()
    {
        // The servers come up before the service, which polls them for its catalog.
        await Servers.InitializeAsync();
        var opener = Path.Combine(Directory.CreateDirectory(Path.Combine(Root, "bin")).FullName, "xdg-open");
        // The script writes its arguments plus a trailing newline into opened.txt beside itself.
        // WaitForFileAsync waits for that newline.
        File.WriteAllText(opener, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/opened.txt\"\n");
        // Without the execute bit, the shell's PATH lookup would pass this file over.
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder puts the recording opener ahead of any system xdg-open for the
        // service process started below.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(opener) + ":" + path);
        try
        {
            // A one-second poll lets the catalog load within the wait that follows.
            Service = await new ServiceInstance(Servers, new() { ["DataPollingInterval"] = "00:00:01" }).StartAsync();
        }
        finally
        {
            // Restored in finally, so this test process's PATH is back to normal even when
            // start-up throws.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        // Reading ids before the catalog holds 1.2.0 would leave Versions incomplete.
        await Service.WaitUntilAsync(async () => (await Service.Client.GetStringAsync("api/v1/catalog/available")).Contains("1.2.0"), "Catalog poll");
        // Takes the first product of the first suite as the editor.
        var editor = JsonNode.Parse(await Service.Client.GetStringAsync("api/v1/catalog/available"))!["suites"]![0]!["products"]![0]!;
        var stable = editor["branches"]!.AsArray().First(x => (string?)x!["name"] == "stable")!;
        (EditorId, StableId) = ((int)editor["id"]!, (int)stable["id"]!);
        foreach (var version in stable["versions"]!.AsArray())
            Versions[(string)version!["name"]!] = (int)version["id"]!;
    }

    public async Task DisposeAsync()
    {
        // The service goes first, since it depends on the servers.
        await Service.DisposeAsync();
        await Servers.DisposeAsync();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Every lease kind through POST /api/v1/lease/{kind}, as the Software Center submits them, and the installer command.
/// </summary>
public class LeaseJobTests(LeaseServiceFixture f) : IClassFixture<LeaseServiceFixture>
{
    private ServiceInstance Service => f.Service;

    [Fact]
    public async Task Install_PutsTheVersionInPlaceAndTellsIpcClients()
    {
        // Connecting before the install keeps the LeaseCreate message from being missed.
        await using var ipc = await IpcClient.ConnectAsync(Service);
        var (id, dir) = await InstallAsync("1.0.0", r =>
        {
            // These persistency values feed the config files and pre-install script checked below;
            // the port in settings.json is not set here.
            r.Persistency = new() { ["editor.db.host"] = "db.test", ["editor.user.name"] = "karel" };
            r.DesktopShortcut = r.StartMenuShortcut = true;
        });

        AssertHoldsVersion(dir, "1.0.0");
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "config/settings.json")))!;
        Assert.Equal(("db.test", "5432"), ((string?)settings["Database:Host"], (string?)settings["Database:Port"]));
        Assert.Equal("User:Name=karel\nFeatures:Sync=true\n", File.ReadAllText(Path.Combine(dir, "editor.ini")));
        // The pre-install script writes into the parent of the installation folder.
        Assert.Equal("DB_HOST=db.test\n", File.ReadAllText(Path.Combine(dir, "../editor-preinstall.txt")));
        Assert.Equal($"INSTALLATION_DIR={dir}\n", File.ReadAllText(Path.Combine(dir, "postinstall.txt")));
        Assert.True(File.Exists(Path.Combine(Service.HomeDir, "Desktop/Editor.desktop")));
        Assert.True(File.Exists(Path.Combine(Service.HomeDir, ".local/share/applications/Editor.desktop")));
        Assert.Equal("1.0.0", (await InstalledAsync(id))!.Version);
        // ConfigurationAsync sorts by key, so the order here is fixed.
        Assert.Equal(["editor.db.host=db.test", "editor.user.name=karel"], await ConfigurationAsync(id));
        Assert.Contains(Telemetry(), x => (string?)x["event"] == "Install" && (string?)x["installationPath"] == dir);

        // IPC messages can still arrive after the HTTP response, so the snapshot waits for
        // LeaseRemoved.
        await ipc.WaitForAsync("LeaseRemoved");
        var messages = ipc.Messages.ToList();
        Assert.StartsWith("LeaseCreate", messages[0]);
        // Progress must reach its maximum of 4 steps.
        Assert.Contains("LeaseUpdate 4/4", messages);
        // Drops LeaseCreate and LeaseUpdate but keeps LeaseRemoved, then takes each message's
        // first word. Exactly one refresh must come before removal, with no prompt or notification
        // in between.
        Assert.Equal(["RefreshInstalledSoftware", "LeaseRemoved"], messages.Where(x => !x.StartsWith("Lease") || x.StartsWith("LeaseRemoved")).Select(x => x.Split(' ')[0]));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    [InlineData(null, true)] // no IPC client: the default answer (yes) applies
    public async Task Install_IntoAFolderWithFiles_AsksFirst(bool? answer, bool installed)
    {
        // NewFolder returns a path that does not exist yet; creating it with a file of its own
        // makes the folder non-empty.
        var dir = NewFolder();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "mine.txt"), "moje");
        // A null answer connects no client, so no prompt is answered.
        await using var ipc = answer == null ? null : await IpcClient.ConnectAsync(Service, answer.Value);

        var response = await PostLeaseAsync("install", InstallRequest(dir, f.Versions["1.0.0"]));

        // Yes means success, with the foreign file removed and editor.sh in place. No means
        // failure, with the foreign file kept and nothing installed.
        Assert.Equal(installed, response.IsSuccessStatusCode);
        Assert.Equal(installed, File.Exists(Path.Combine(dir, "editor.sh")));
        Assert.Equal(!installed, File.Exists(Path.Combine(dir, "mine.txt")));
        if (ipc != null)
            Assert.Contains("Prompt Smazání složky", ipc.Messages);
    }

    [Theory]
    [InlineData(true, "Nemáte oprávnění k zápisu do složky instalace")]
    [InlineData(false, "Instalace nenalezena")]
    public async Task Install_Mistake_FailsWithNotification(bool folderBelowAFile, string notification)
    {
        await using var ipc = await IpcClient.ConnectAsync(Service);
        var dir = NewFolder();
        // The parent path becomes a file, so the Editor folder beneath it can't be created.
        if (folderBelowAFile)
            File.WriteAllText(dir, "soubor, ne složka");
        // Otherwise, version id 999 is missing from the catalog.
        var request = folderBelowAFile ? InstallRequest(Path.Combine(dir, "Editor"), f.Versions["1.0.0"]) : InstallRequest(dir, 999);

        var response = await PostLeaseAsync("install", request);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // The failure is reported to IPC clients as a notification with this text, besides the
        // 500.
        await ipc.WaitForAsync("Notification " + notification);
    }

    [Fact]
    public async Task Launch_StartsTheProgramInItsFolderWithBothArguments()
    {
        var (id, dir) = await InstallAsync("1.0.0", r => r.LaunchArguments = "--profile=test");

        var result = await LeaseAsync<LaunchResult>("launch", new LaunchRequest { InstallationId = id });

        Assert.True(result.ProcessId > 0);
        var launched = await WaitForFileAsync(Path.Combine(dir, "launched.txt"));
        // "--mode=full" is not in the request; it comes before the installation's own launch
        // arguments. The working directory is the installation folder.
        Assert.Equal($"args: --mode=full --profile=test\ncwd: {dir}\n", launched);
        // An unknown installation id answers 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await PostLeaseAsync("launch", new LaunchRequest { InstallationId = 999 })).StatusCode);
    }

    [Fact]
    public async Task OpenFolder_OpensTheInstallationFolderWithTheFreedesktopOpener()
    {
        var (id, dir) = await InstallAsync("1.0.0");

        var result = await LeaseAsync<OpenInstallationFolderResult>("open-folder", new OpenInstallationFolderRequest { InstallationId = id });

        Assert.True(result.ProcessId > 0);
        // The opener received the installation folder as its only argument.
        Assert.Equal(dir + "\n", await WaitForFileAsync(f.OpenedFile));
    }

    [Fact]
    public async Task Update_WaitsForTheProcessPatchesToTheNewVersionAndStartsIt()
    {
        var (id, dir) = await InstallAsync("1.0.0");
        // Check-updates first sets the cached new-version fields, so the final assertion shows the
        // update clears them.
        await LeaseAsync<CheckUpdatesResult>("check-updates", new CheckUpdatesRequest { InstallationId = id });
        // The update must wait for this short-lived process to exit before patching.
        using var waited = Process.Start("sleep", "1");

        var result = await LeaseAsync<UpdateResult>("update",
            new UpdateRequest { InstallationId = id, VersionId = f.Versions["1.1.0"], WaitProcessId = waited.Id, StartAfterUpdate = true });

        // The process has already exited when the response arrives, which shows the lease waited
        // for it.
        Assert.True(waited.HasExited);
        AssertHoldsVersion(dir, "1.1.0");
        // obsolete.txt is absent from 1.1.0, so the patch removes it.
        Assert.False(File.Exists(Path.Combine(dir, "obsolete.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "preupdate.txt")) && File.Exists(Path.Combine(dir, "postupdate.txt")));
        Assert.True(result.ProcessId > 0);
        await WaitForFileAsync(Path.Combine(dir, "launched.txt"));
        var entry = (await InstalledAsync(id))!;
        Assert.Equal(("1.1.0", false, null), (entry.Version, entry.IsNewVersionAvailable, entry.NewVersionId));
    }

    [Fact]
    public async Task Update_FailedPatch_MarksTheInstallation()
    {
        var (id, dir) = await InstallAsync("1.0.0");
        // A folder where the patch has to write a file makes the write fail.
        ReplaceByFolder(Path.Combine(dir, "readme.txt"));

        var response = await PostLeaseAsync("update", new UpdateRequest { InstallationId = id, VersionId = f.Versions["1.1.0"] });

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var entry = (await InstalledAsync(id))!;
        // The version stays at 1.0.0 and the failure flag is set.
        Assert.Equal(("1.0.0", true), (entry.Version, entry.HasUpdateFailed));
    }

    [Fact]
    public async Task Repair_ThroughTheInstallerCommand_RestoresTheFilesAndClearsTheFailure()
    {
        var (id, dir) = await InstallAsync("1.0.0");
        File.WriteAllText(Path.Combine(dir, "lib/data.txt"), "poškozeno");
        ReplaceByFolder(Path.Combine(dir, "readme.txt"));
        // Corrupt data and the blocking folder make the repair lease fail and set HasRepairFailed.
        Assert.Equal(HttpStatusCode.InternalServerError, (await PostLeaseAsync("repair", new RepairRequest { InstallationId = id })).StatusCode);
        Assert.True((await InstalledAsync(id))!.HasRepairFailed);
        // The installer command exits with 1 while the folder still blocks the write.
        Assert.Equal(1, (await Service.RunCommandAsync("installer", $"-AppId={id}", "-Repair")).ExitCode);
        // With the blocking folder gone, the next repair can write readme.txt.
        Directory.Delete(Path.Combine(dir, "readme.txt"));

        var (exitCode, output) = await Service.RunCommandAsync("installer", $"-AppId={id}", "-Repair");

        // The command output serves as the failure message.
        Assert.True(exitCode == 0, output);
        AssertHoldsVersion(dir, "1.0.0");
        Assert.True(File.Exists(Path.Combine(dir, "prerepair.txt")) && File.Exists(Path.Combine(dir, "postrepair.txt")));
        // A successful repair clears the flag the failed one set.
        Assert.False((await InstalledAsync(id))!.HasRepairFailed);
    }

    [Fact]
    public async Task Uninstall_ThroughTheInstallerCommand_RemovesEverything()
    {
        var (id, dir) = await InstallAsync("1.0.0", r =>
        {
            r.Persistency = new() { ["editor.db.host"] = "db.test" };
            r.DesktopShortcut = r.StartMenuShortcut = true;
        });

        var (exitCode, output) = await Service.RunCommandAsync("installer", $"-AppId={id}", "-Uninstall");

        Assert.True(exitCode == 0, output);
        Assert.False(Directory.Exists(dir));
        // The uninstall scripts write into the parent folder, since the installation folder itself
        // is gone.
        Assert.Equal($"INSTALLATION_DIR={dir}\n", File.ReadAllText(Path.Combine(dir, "../editor-preuninstall.txt")));
        Assert.Equal($"INSTALLATION_DIR={dir}\n", File.ReadAllText(Path.Combine(dir, "../editor-postuninstall.txt")));
        Assert.False(File.Exists(Path.Combine(Service.HomeDir, "Desktop/Editor.desktop")));
        Assert.False(File.Exists(Path.Combine(Service.HomeDir, ".local/share/applications/Editor.desktop")));
        Assert.Contains(Telemetry(), x => (bool?)x["isUninstall"] == true && (string?)x["installationPath"] == dir);
        Assert.Null(await InstalledAsync(id));
        // Uninstalling also removes the installation's configuration rows from client.db.
        Assert.Empty(await ConfigurationAsync(id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Changelog_TellsTheNotesBetweenTheVersions(bool returnUrl)
    {
        var (id, _) = await InstallAsync("1.0.0");

        var result = await LeaseAsync<ChangelogResult>("changelog",
            new ChangelogRequest { InstallationId = id, TargetVersionId = f.Versions["1.2.0"], ReturnUrl = returnUrl });

        if (returnUrl)
            Assert.Contains("installed=1.0.0&target=1.2.0", result.ChangelogUrl.Query);
        else
            Assert.Equal("Verze 1.1.0\n- Přidán zásuvný modul exportu.\n- Opraveny dva záznamy v datech; odstraněn obsolete.txt.\n\nVerze 1.2.0\n- Přidána nápověda.\n\n", result.Changelog);
    }

    [Fact]
    public async Task CheckUpdates_AnswersAndCachesTheNewerVersion()
    {
        var (id, _) = await InstallAsync("1.0.0");

        var result = await LeaseAsync<CheckUpdatesResult>("check-updates", new CheckUpdatesRequest { InstallationId = id });

        // The newest version, 1.2.0, is reported over 1.1.0.
        Assert.Equal((true, f.Versions["1.2.0"], "1.2.0"), (result.IsUpdateAvailable, result.LatestVersionId, result.LatestVersionName));
        var entry = (await InstalledAsync(id))!;
        Assert.Equal((true, f.Versions["1.2.0"]), (entry.IsNewVersionAvailable, entry.NewVersionId));
    }

    [Fact]
    public async Task Forget_DropsTheRecordAndKeepsTheFiles()
    {
        var (id, dir) = await InstallAsync("1.0.0");

        await LeaseAsync<ForgetResult>("forget", new ForgetRequest { InstallationId = id });

        // The record is gone from the catalog, but the files stay in place.
        Assert.Null(await InstalledAsync(id));
        AssertHoldsVersion(dir, "1.0.0");
    }

    [Fact]
    public async Task Adopt_RecordsAnOlderCopyAndRepairsIt_NotWhileItRuns()
    {
        var dir = NewFolder();
        var content = ContentDir("1.0.0");
        // Copies the 1.0.0 files, but the request below claims 1.1.0, so adopting must repair the
        // copy.
        foreach (var file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, Path.GetRelativePath(content, file)))!);
            File.Copy(file, Path.Combine(dir, Path.GetRelativePath(content, file)));
        }

        // A script that keeps running for 30 seconds when started from this folder.
        File.WriteAllText(Path.Combine(dir, "editor.sh"), "sleep 30\n");
        var request = new AdoptRequest { InstallationPath = dir, ProductId = f.EditorId, BranchId = f.StableId, Versionid = f.Versions["1.1.0"] };
        using (var running = Process.Start("sh", Path.Combine(dir, "editor.sh")))
        {
            // Adopting while the program runs fails with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await PostLeaseAsync("adopt", request)).StatusCode);
            running.Kill();
            await running.WaitForExitAsync();
        }

        // The failed adopt left the running program's file as it was.
        Assert.Equal("sleep 30\n", File.ReadAllText(Path.Combine(dir, "editor.sh")));

        var result = await LeaseAsync<AdoptResult>("adopt", request);

        // Once the program has stopped, adopt records the folder and brings every file to 1.1.0,
        // editor.sh included.
        AssertHoldsVersion(dir, "1.1.0");
        var entry = (await InstalledAsync(result.InstallationId))!;
        Assert.Equal((dir, "1.1.0"), (entry.InstallationPath, entry.Version));
    }

    [Fact]
    public async Task Echo_AnswersWhatItWasSent()
    {
        Assert.Equal("ahoj", (await LeaseAsync<EchoResult>("echo", new EchoRequest { Message = "ahoj" })).Message);
    }

    [Fact]
    public async Task LeaseWithoutWaiting_IsListedWhileItRunsAndLeavesOnceDone()
    {
        var (id, _) = await InstallAsync("1.0.0");
        await using var ipc = await IpcClient.ConnectAsync(Service);
        // The repair waits for this process, which keeps the lease listed long enough to see.
        using var waited = Process.Start("sleep", "2");

        // With waitForCompletion=false the response returns at once with the lease id.
        var response = await PostLeaseAsync("repair", new RepairRequest { InstallationId = id, WaitProcessId = waited.Id }, wait: false);

        var leaseId = (string)(await response.Content.ReadFromJsonAsync<JsonObject>())!["id"]!;
        Assert.Contains(leaseId, await Service.Client.GetStringAsync("api/v1/lease"));
        // Polls until the lease leaves the list.
        await Service.WaitUntilAsync(async () => !(await Service.Client.GetStringAsync("api/v1/lease")).Contains(leaseId), "Lease end");
        Assert.True(waited.HasExited);
        await ipc.WaitForAsync("LeaseRemoved " + leaseId);
    }

    /// <summary>
    /// A unique parent is created under the fixture root; the returned Editor folder inside it is
    /// not.
    /// </summary>
    private string NewFolder() => Path.Combine(Directory.CreateDirectory(Path.Combine(f.Root, Guid.NewGuid().ToString("n"))).FullName, "Editor");

    private InstallationRequest InstallRequest(string dir, int versionId) =>
        new() { ProductId = f.EditorId, BranchId = f.StableId, Versionid = versionId, InstallationPath = dir };

    private async Task<(int Id, string Dir)> InstallAsync(string version, Action<InstallationRequest>? configure = null)
    {
        var request = InstallRequest(NewFolder(), f.Versions[version]);
        configure?.Invoke(request);
        return ((await LeaseAsync<InstallationResult>("install", request)).InstallationId, request.InstallationPath);
    }

    private async Task<HttpResponseMessage> PostLeaseAsync(string kind, object request, bool wait = true) =>
        await Service.Client.PostAsync($"api/v1/lease/{kind}?waitForCompletion={wait}", JsonContent.Create(request, request.GetType()));

    private async Task<T> LeaseAsync<T>(string kind, object request)
    {
        var response = await PostLeaseAsync(kind, request);
        // On failure, the response body becomes the assertion message.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return (await response.Content.ReadFromJsonAsync<T>())!;
    }

    private async Task<InstalledCatalogEntry?> InstalledAsync(int id) =>
        (await Service.Client.GetFromJsonAsync<List<InstalledCatalogEntry>>("api/v1/catalog/installed"))!.SingleOrDefault(x => x.InstallationId == id);

    private async Task<List<string>> ConfigurationAsync(int id)
    {
        // Reads the service's client.db directly, because configuration rows are checked through
        // the database.
        await using var connection = new SqliteConnection($"Data Source={Path.Combine(Service.DataDir, "client.db")}");
        await connection.OpenAsync();
        // One "key=value" string per row, sorted by key; an empty list when none exist.
        await using var command = new SqliteCommand("SELECT key || '=' || value FROM InstallationConfiguration WHERE installationId = $id ORDER BY key", connection);
        command.Parameters.AddWithValue("$id", id);
        await using var reader = await command.ExecuteReaderAsync();
        var rows = new List<string>();
        while (await reader.ReadAsync())
            rows.Add(reader.GetString(0));
        return rows;
    }

    private List<JsonNode> Telemetry() =>
        File.ReadAllLines(Path.Combine(f.Servers.RunDir, "telemetry.jsonl")).Select(x => JsonNode.Parse(x)!).ToList();

    private async Task<string> WaitForFileAsync(string file)
    {
        // Waiting for the trailing newline keeps a half-written file from being read.
        await Service.WaitUntilAsync(() => Task.FromResult(File.Exists(file) && File.ReadAllText(file).EndsWith('\n')), file);
        return File.ReadAllText(file);
    }

    private static string ContentDir(string version) => Path.Combine(ProgramProcess.RepoRoot, "stubs/Servers/data/content/editor/stable", version);

    private static void AssertHoldsVersion(string dir, string version)
    {
        var content = ContentDir(version);
        foreach (var file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(dir, Path.GetRelativePath(content, file))));
    }

    /// <summary>
    /// A folder where the job must write a file: the write fails, so the job's patch fails.
    /// </summary>
    private static void ReplaceByFolder(string file)
    {
        File.Delete(file);
        Directory.CreateDirectory(file);
    }

    /// <summary>
    /// A client of the IPC hub, as the Software Center is: notes what the service tells it and answers its prompts.
    /// </summary>
    private sealed class IpcClient(HubConnection hub) : IAsyncDisposable
    {
        public ConcurrentQueue<string> Messages { get; } = new();

        public static async Task<IpcClient> ConnectAsync(ServiceInstance service, bool answer = true)
        {
            // The hub lives at hubs/v1/ipc relative to the service's base address.
            var hub = new HubConnectionBuilder().WithUrl(new Uri(service.Client.BaseAddress!, "hubs/v1/ipc")).Build();
            var client = new IpcClient(hub);
            // Each handler stores a one-line text form: the event name, then the detail the tests
            // match on.
            hub.On<LeaseStatus>("LeaseCreate", x => client.Messages.Enqueue("LeaseCreate " + x.LeaseId));
            hub.On<LeaseStatus>("LeaseUpdate", x => client.Messages.Enqueue($"LeaseUpdate {x.Progress}/{x.ProgressMax}"));
            hub.On<string>("LeaseRemoved", x => client.Messages.Enqueue("LeaseRemoved " + x));
            hub.On("RefreshInstalledSoftware", () => client.Messages.Enqueue("RefreshInstalledSoftware"));
            hub.On<string, string, NotificationIcon>("Notification", (_, message, _) => client.Messages.Enqueue("Notification " + message));
            // Records the prompt title and answers by sending PromptResponse with the prompt's id
            // and the fixed answer.
            hub.On<string, string, string, int, bool>("Prompt", (id, title, _, _, _) =>
            {
                client.Messages.Enqueue("Prompt " + title);
                return hub.SendAsync("PromptResponse", id, answer);
            });
            await hub.StartAsync();
            return client;
        }

        public async Task WaitForAsync(string prefix)
        {
            // Polls up to 100 times at 100 ms, about 10 s, then asserts so a timeout fails with
            // the messages seen.
            for (var i = 0; i < 100 && !Messages.Any(x => x.StartsWith(prefix)); i++)
                await Task.Delay(100);
            Assert.Contains(Messages, x => x.StartsWith(prefix));
        }

        public ValueTask DisposeAsync() => hub.DisposeAsync();
    }
}

/// <summary>
/// The lease manager's rules: two leases with one id never run at once, while other ids run beside them; stopping cancels
/// what runs.
/// </summary>
public class LeaseManagerRuleTests
{
    [Fact]
    public async Task LeasesWithTheSameId_RunOneAfterTheOther()
    {
        var clock = new FakeClock();
        var handler = new HeldEchoHandler();
        // The echo handler is the only handler, so every lease here runs through HeldEchoHandler.
        await using var manager = new LeaseManager(null!, clock, NullLogger<LeaseManager>.Instance, [handler]);
        await manager.StartAsync(CancellationToken.None);
        // first and second share id "a", while other has id "b".
        Lease first = new() { Id = "a", Payload = new EchoRequest { Message = "1" } }, second = new() { Id = "a", Payload = new EchoRequest { Message = "2" } };
        Lease other = new() { Id = "b", Payload = new EchoRequest { Message = "3" } };
        manager.AddLease(first);
        manager.AddLease(second);
        manager.AddLease(other);

        await clock.AdvanceAsync(TimeSpan.FromSeconds(1));
        // After one second, "a" and "b" run side by side while the second "a" waits.
        Assert.Equal((LeaseState.Active, LeaseState.Pending, LeaseState.Active), (first.State, second.State, other.State));

        await clock.AdvanceAsync(TimeSpan.FromSeconds(5));
        // It still waits while the first "a" is held.
        Assert.Equal(LeaseState.Pending, second.State);

        handler.Release("1");
        await first.WaitForCompletionAsync();
        // Once the first "a" completes and time advances, the second one starts.
        await clock.AdvanceAsync(TimeSpan.FromSeconds(2));
        Assert.Equal(LeaseState.Active, second.State);
        handler.Release("2");
        handler.Release("3");
        await Task.WhenAll(second.WaitForCompletionAsync(), other.WaitForCompletionAsync());
        // A maximum of 1 for "a" shows the two leases with that id never overlapped.
        Assert.Equal(("2", 1), (((EchoResult)second.Output!).Message, handler.MostAtOnce["a"]));
    }

    [Fact]
    public async Task Stopping_CancelsTheActiveLeases()
    {
        var clock = new FakeClock();
        await using var manager = new LeaseManager(null!, clock, NullLogger<LeaseManager>.Instance, [new HeldEchoHandler()]);
        await manager.StartAsync(CancellationToken.None);
        Lease lease = new() { Id = "a", Payload = new EchoRequest { Message = "1" } };
        manager.AddLease(lease);
        await clock.AdvanceAsync(TimeSpan.FromSeconds(1));

        // Stopping while the echo is still held must cancel it.
        await manager.StopAsync(CancellationToken.None);

        Assert.Equal(LeaseState.Cancelled, lease.State);
    }

    /// <summary>
    /// Answers an echo once the test releases its message, noting how many leases of each id ran at once.
    /// </summary>
    private sealed class HeldEchoHandler : LeaseHandler<EchoRequest>
    {
        /// <summary>
        /// One completion source per message. Whichever of Release and ExecuteAsync comes first
        /// creates it, so a release before the run is not lost.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource> _releases = new();
        private readonly ConcurrentDictionary<string, int> _running = new();

        public ConcurrentDictionary<string, int> MostAtOnce { get; } = new();

        public void Release(string message) => _releases.GetOrAdd(message, _ => new()).TrySetResult();

        protected override async Task<LeaseResult> ExecuteAsync(string leaseId, EchoRequest message, CancellationToken cancellationToken)
        {
            // Counts how many runs of this lease id are in progress right now.
            var running = _running.AddOrUpdate(leaseId, 1, (_, n) => n + 1);
            MostAtOnce.AddOrUpdate(leaseId, running, (_, n) => Math.Max(n, running));
            // WaitAsync with the token lets cancellation end the wait.
            await _releases.GetOrAdd(message.Message, _ => new()).Task.WaitAsync(cancellationToken);
            _running.AddOrUpdate(leaseId, 0, (_, n) => n - 1);
            return new LeaseResult(new EchoResult { Message = message.Message });
        }
    }
}
