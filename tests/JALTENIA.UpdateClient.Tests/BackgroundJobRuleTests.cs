/*
 * Tests the catalog poller, the auto-update service and the authentication service in-process,
 * each started with StartAsync and then stepped by advancing a FakeClock, so every timed job runs
 * only when the test chooses. The update server, the account server and the lease manager are the
 * nested classes below, which serve a listing built by Listing, count sign-ins and renewals, or
 * record leases. Each test instance gets its own temporary client.db, which Dispose removes with
 * its folder, and DumpAsync flattens that database into strings the assertions compare.
 */
using JALTENIA.UpdateClient.Service;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.UAC;
using JALTENIA.UpdateClient.Service.Leases;
using JALTENIA.UpdateClient.Service.Leases.Handlers;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using Klukule.IO;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging.Abstractions;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// Rules the background jobs rest on, through the service's own classes driven by a FakeClock.
/// </summary>
public sealed class BackgroundJobRuleTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder and
    /// database file.
    /// </summary>
    private readonly string _dbFile = Path.Combine(Directory.CreateTempSubdirectory("jaltenia-rules-").FullName, "client.db");
    private readonly FakeClock _clock = new();

    [Fact]
    public async Task CatalogPolling_MarksWhatTheServerDroppedUnavailableAndDeletesDroppedWizards()
    {
        var gus = new FakeGus { Listing = Listing(dropped: false) };
        var db = new FileDbProvider(_dbFile);
        await using var poller = new ServerPollerService(gus, db, new SettingsMonitor(new ClientSettings { BackendServerUrl = new("http://gus.test/") }),
            _clock, NullLogger<ServerPollerService>.Instance);
        await poller.StartAsync(default);
        // A zero advance runs the poll due at start, which stores the full listing: two products,
        // three branches, four versions, and two wizards with three entries.
        await _clock.AdvanceAsync(TimeSpan.Zero);

        gus.Listing = Listing(dropped: true);
        // Thirty seconds bring the next poll, which reads the dropped listing.
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(30));
        var expected = await DumpAsync(db);
        // Only items missing under a parent that is still listed turn unavailable: Nástroj goes
        // False while its branch main stays True, and beta goes False while its 2.0.0 stays True.
        // The dropped wizard editor.ini and the entry Db:Port are deleted instead of flagged,
        // leaving Db:Host as the only entry.
        Assert.Equal([
            "Editor:True", "Nástroj:False",
            "stable:True", "beta:False", "main:True",
            "1.0.0:True", "1.1.0:False", "2.0.0:True", "0.1.0:True",
            "settings.json:True", "editor.ini:False",
            "Db:Host"], expected);

        // A null listing makes the request throw, and the failed poll must leave the database
        // exactly as the previous dump.
        gus.Listing = null;
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(30));
        Assert.Equal(expected, await DumpAsync(db));
    }

    [Fact]
    public async Task AutoUpdate_ChecksOnlyInstallationsOfTheCurrentServer()
    {
        var db = new FileDbProvider(_dbFile);
        using (var connection = await db.GetAsync())
        {
            // Seeds one product with one installation per server, other.test first, so gus.test's
            // installation is the second row, id 2.
            foreach (var server in new[] { "http://other.test/", "http://gus.test/" })
            {
                // The with expression on a default row leaves every other column at its default.
                var productId = await connection.InsertProductAsync(new ProductRow() with { ServerId = db.GetServerId(new(server)), ProductId = Guid.NewGuid() });
                await connection.InsertInstallationAsync(new InstallationRow() with { ProductId = productId, InstallationPath = server });
            }
        }

        var leases = new FakeLeaseManager();
        var settings = new ClientSettings { BackendServerUrl = new("http://gus.test/"), SelfUpdateCheckInterval = TimeSpan.Zero, AutoInstallUpdates = false };
        await using var service = new AutoUpdateService(new SettingsMonitor(settings), _clock, NullLogger<AutoUpdateService>.Instance, db, leases, null!);
        await service.StartAsync(default);
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(1));

        // The cast treats every added lease as an update check, so a lease of any other kind fails
        // the test. Exactly one is expected, for installation 2 on the current server gus.test;
        // installation 1 on other.test is skipped.
        Assert.Equal([2], leases.Added.Select(x => ((CheckUpdatesRequest)x.Payload).InstallationId));
    }

    [Theory]
    [InlineData("00:00:10", 60)]
    [InlineData("00:05:00", 300)]
    public async Task SessionRefresh_RenewsAfterTheIntervalOfAtLeastOneMinuteAndSignsInAgainWhenRenewalFails(string interval, int seconds)
    {
        var uac = new FakeUac();
        // 00:00:10 is below one minute, so renewal is expected after 60 s; 00:05:00 keeps its 300
        // s.
        var settings = new ClientSettings { AuthMethod = AuthMethod.ServiceAccount, ServiceKey = "k", Username = "svc", SessionRefreshInterval = TimeSpan.Parse(interval) };
        await using var auth = new AuthenticationService(new SettingsMonitor(settings), _clock, NullLogger<AuthenticationService>.Instance, uac);
        await auth.StartAsync(default);
        // The zero advance signs in once, with no renewal yet.
        await _clock.AdvanceAsync(TimeSpan.Zero);
        Assert.Equal((1, 0), (uac.Logins, uac.Renewals));

        // Advancing by exactly the interval is not yet enough; the next second brings the first
        // renewal.
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(seconds));
        Assert.Equal((1, 0), (uac.Logins, uac.Renewals));
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(1));
        Assert.Equal((1, 1), (uac.Logins, uac.Renewals));

        // From here every renewal fails. After the interval plus one second the second renewal
        // fails and the session is logged out with no new sign-in in that step, and the following
        // second signs in again.
        uac.RenewalSucceeds = false;
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(seconds + 1));
        Assert.Equal((1, 2), (uac.Logins, uac.Renewals));
        Assert.False(auth.Session.IsLoggedIn);
        await _clock.AdvanceAsync(TimeSpan.FromSeconds(1));
        Assert.Equal((2, 2), (uac.Logins, uac.Renewals));
        Assert.True(auth.Session.IsLoggedIn);
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_dbFile)!, true);

    /// <summary>
    /// Products, branches, versions with their availability, then wizards (true while still stored) and the entries stored.
    /// </summary>
    private static async Task<List<string>> DumpAsync(FileDbProvider provider)
    {
        using var db = await provider.GetAsync();
        var lines = (await db.GetProductsAsync()).Select(x => $"{x.ProductName}:{x.IsAvailable}")
            .Concat((await db.GetBranchesAsync()).Select(x => $"{x.Name}:{x.IsAvailable}"))
            .Concat((await db.GetVersionsAsync()).Select(x => $"{x.VersionName}:{x.IsAvailable}")).ToList();
        // GetWizardsAsync is called with 1, and each file name maps to whether a wizard with that
        // name still comes back.
        var wizards = (await db.GetWizardsAsync(1)).ToList();
        lines.AddRange(new[] { "settings.json", "editor.ini" }.Select(name => $"{name}:{wizards.Any(w => w.FileName == name)}"));
        // Entries are read for wizard ids 1 and 2, so entries of a deleted wizard would appear
        // here if they were still stored.
        for (var wizardId = 1; wizardId <= 2; wizardId++)
            lines.AddRange((await db.GetWizardEntriesAsync(wizardId)).Select(x => x.Key));
        return lines;
    }

    /// <summary>
    /// Fixed GUIDs whose first field is the index and whose other fields are zero; both listings
    /// reuse them, so a later poll refers to the same products, branches, versions, wizards and
    /// entries. Indices 0 and 2 are not used.
    /// </summary>
    private static readonly Guid[] s_ids = Enumerable.Range(1, 16).Select(i => new Guid(i, 0, 0, new byte[8])).ToArray();

    /// <summary>
    /// Editor (stable: 1.0.0, 1.1.0, two wizards; beta: 2.0.0) and Nástroj (main: 0.1.0); dropped leaves out Nástroj, beta,
    /// 1.1.0, the second wizard and the first wizard's second entry.
    /// </summary>
    private static ProductListingDto Listing(bool dropped)
    {
        VersionEntryDto Version(int id, string name) => new() { VersionId = s_ids[id], VersionName = name };
        BranchWizardFileEntryDto Entry(int id, string key) => new() { Id = s_ids[id], Key = key };

        var stable = new BranchEntryDto
        {
            BranchId = s_ids[3], BranchName = "stable", Versions = [Version(4, "1.0.0"), Version(5, "1.1.0")],
            Wizard =
            [
                new() { Id = s_ids[6], FileName = "settings.json", Entries = [Entry(7, "Db:Host"), Entry(8, "Db:Port")] },
                new() { Id = s_ids[9], FileName = "editor.ini", Entries = [Entry(10, "User:Name")] },
            ],
        };
        var editor = new ProductEntryDto { ProductId = s_ids[1], ProductName = "Editor", Branches = [stable, new() { BranchId = s_ids[11], BranchName = "beta", Versions = [Version(12, "2.0.0")] }] };
        var tool = new ProductEntryDto { ProductId = s_ids[13], ProductName = "Nástroj", Branches = [new() { BranchId = s_ids[14], BranchName = "main", Versions = [Version(15, "0.1.0")] }] };
        if (!dropped)
            return new ProductListingDto { Products = [editor, tool] };

        // The objects are built anew on every call, so removing items here leaves any listing
        // returned earlier unchanged; index 1 is in turn beta, 1.1.0, editor.ini and Db:Port.
        editor.Branches.RemoveAt(1);
        stable.Versions.RemoveAt(1);
        stable.Wizard.RemoveAt(1);
        stable.Wizard[0].Entries.RemoveAt(1);
        return new ProductListingDto { Products = [editor] };
    }

    /// <summary>
    /// Records each lease without running it; GetLeases returns that same list.
    /// </summary>
    private sealed class FakeLeaseManager : ILeaseManager
    {
        public List<Lease> Added { get; } = [];
        public int NumLeasesCompleted => 0;
        public void AddLease(Lease lease) => Added.Add(lease);
        public IEnumerable<Lease> GetLeases() => Added;
    }

    /// <summary>
    /// The update server's product listing; a null listing fails the request.
    /// </summary>
    private sealed class FakeGus : IGusHttpClient
    {
        public ProductListingDto? Listing { get; set; }
        /// <summary>
        /// Fixed to the same address the poller test sets as BackendServerUrl.
        /// </summary>
        public Uri BaseAddress => new("http://gus.test/");
        /// <summary>
        /// A null listing makes the call throw HttpRequestException, as a failed request would.
        /// </summary>
        public Task<ProductListingDto> GetAvailableProductsAsync(CancellationToken cancellationToken = default) =>
            Listing is { } listing ? Task.FromResult(listing) : throw new HttpRequestException("Server nedostupný");
        /// <summary>
        /// The remaining members throw NotSupportedException, so a test fails if its service
        /// reaches any of them.
        /// </summary>
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<BuildInfo> GetVersionAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<Dictionary<string, string>> GetBranchScriptMappingAsync(Guid branchId, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PublicManifestDto> BuildManifestAsync(BuildManifestRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<Dictionary<ScriptType, Script>?> GetUninstallScriptsAsync(Guid branchId, string version, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<string> GetChangelistAsync(Guid branchId, string currentVersion, string targetVersion, string vendorSpec, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Uri GetChangelistUrl(Guid branchId, string currentVersion, string targetVersion, string vendorSpec) => throw new NotSupportedException();
        public Task<AgentCheckVersionResponse> CheckVersionAsync(string leaseId, Guid branchId, string currentVersion, string vendorSpec, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<AgentVersionResponse> GetLatestAgentVersionAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> UploadLogFileAsync(string file, string machineName, bool isLease, string hwid, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    /// <summary>
    /// The account server: every sign-in succeeds; renewals succeed while RenewalSucceeds holds.
    /// </summary>
    private sealed class FakeUac : IUacHttpClient
    {
        public int Logins { get; private set; }
        public int Renewals { get; private set; }
        public bool RenewalSucceeds { get; set; } = true;

        public Task<ResultOrError<AuthenticateResponseDto>> AuthenticateAsync(AuthenticateDto dto, CancellationToken cancellationToken = default)
        {
            Logins++;
            return Task.FromResult<ResultOrError<AuthenticateResponseDto>>(new AuthenticateResponseDto { Token = "t" });
        }

        /// <summary>
        /// Permissions always name TORVORIO.Editor, whatever was signed in.
        /// </summary>
        public Task<ResultOrError<List<UacPermission>>> GetPermissionsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<ResultOrError<List<UacPermission>>>(new List<UacPermission> { new() { Name = "TORVORIO.Editor" } });

        /// <summary>
        /// The attempt is counted before answering, so failed renewals count as well; the
        /// session-refresh test relies on this to see the count reach 2.
        /// </summary>
        public Task<bool> RenewSessionAsync(CancellationToken cancellationToken = default)
        {
            Renewals++;
            return Task.FromResult(RenewalSucceeds);
        }

        /// <summary>
        /// Setting the token and logging out are accepted and do nothing.
        /// </summary>
        public void SetBearerToken(string token) { }
        public Task<bool> LogoutAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<BuildInfo> GetVersionAsync() => throw new NotSupportedException();
        public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
