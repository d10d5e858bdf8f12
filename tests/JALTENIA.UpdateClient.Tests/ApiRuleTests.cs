/*
 * Checks three rules through the service's own classes: which rows of a local client.db the
 * catalog provider shows for the configured backend server, when the authentication session starts
 * over as settings change, and how interval text parses. The catalog test writes rows straight
 * into a temporary database, closes it, and reads it back through CatalogProvider. The
 * authentication test drives a real UacHttpClient against the class fixture's servers with a
 * FakeClock, so sign-in happens only when the clock is advanced.
 */
using JALTENIA.UpdateClient.Service;
using JALTENIA.UpdateClient.Service.Catalog;
using JALTENIA.UpdateClient.Service.Http;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Services;
using JALTENIA.UpdateClient.Service.Utilities;
using Klukule.IO;
using Microsoft.Extensions.Logging.Abstractions;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// Rules the API jobs rest on: what the available catalog shows, when the session starts over, how intervals read.
/// </summary>
public class ApiRuleTests(StubServersFixture servers) : IClassFixture<StubServersFixture>
{
    [Theory]
    [InlineData("http://127.0.0.1:5401/", "Kancelář: Editor(stable: 1.0.0 1.1.0*) | Nástroj(main: 0.9.0*)")]
    [InlineData("http://LOCALHOST:9999/", "Kancelář: Cizí(main: 3.0.0*) | ")]
    public async Task AvailableCatalog_ShowsOnlyAvailableOfferingsOfTheCurrentServer(string backendServerUrl, string expected)
    {
        // Each run gets its own folder, so the two theory cases never share a database; the folder
        // is deleted once the catalog has been read.
        var folder = Directory.CreateTempSubdirectory("jaltenia-catalog-");
        var file = new FileReference(Path.Combine(folder.FullName, "client.db"));
        using (var db = await PersistencyDb.CreateFromFileAsync(file))
        {
            // Only these two server hashes exist in the data. The first case's URL adds port 5401
            // and the second's has an upper-case host, and each expected output still depends on
            // matching its own hash here.
            var here = PersistencyDb.GetServerHash(new Uri("http://127.0.0.1/"));
            var elsewhere = PersistencyDb.GetServerHash(new Uri("http://localhost/"));
            // Inserts a product with its branches and versions and returns the product's row id;
            // note that VersionRow takes Latest before Available, the reverse of the tuple's
            // order.
            async Task<int> ProductAsync(KHash server, string name, string suite, bool available, params (string Name, bool Available, (string Name, bool Available, bool Latest)[] Versions)[] branches)
            {
                var productId = await db.InsertProductAsync(new ProductRow(server, Guid.NewGuid(), name, "", "", "", "", false, false, suite, available, 0, "", ""));
                foreach (var branch in branches)
                {
                    var branchId = await db.InsertBranchAsync(new BranchRow(productId, Guid.NewGuid(), branch.Name, branch.Available, ""));
                    foreach (var version in branch.Versions)
                        await db.InsertVersionAsync(new VersionRow(branchId, Guid.NewGuid(), version.Name, version.Latest, version.Available));
                }
                return productId;
            }

            // Only stable's available versions should show: 0.1.0 is unavailable and the whole old
            // branch is unavailable, so the first case shows stable: 1.0.0 1.1.0*, with * marking
            // the latest.
            await ProductAsync(here, "Editor", "Kancelář", true,
                ("stable", true, [("1.0.0", true, false), ("1.1.0", true, true), ("0.1.0", false, false)]),
                ("old", false, [("0.5.0", true, true)]));
            // An empty suite puts the product among the catalog's loose products instead of inside
            // a suite.
            await ProductAsync(here, "Nástroj", "", true, ("main", true, [("0.9.0", true, true)]));
            // An unavailable product is hidden even though its branch and version are available.
            await ProductAsync(here, "Stažený", "Kancelář", false, ("main", true, [("1.0.0", true, true)]));
            // Kreslení has no available version on its available branch and only an unavailable
            // branch besides, so it is expected to vanish, and with it the suite Grafika; Prázdný
            // on the next line, with no branches at all, is hidden likewise.
            await ProductAsync(here, "Kreslení", "Grafika", true, ("main", true, [("1.0.0", false, true)]), ("beta", false, [("2.0.0", true, true)]));
            await ProductAsync(here, "Prázdný", "Grafika", true);
            // Cizí belongs to the other server, so it is the only product the second case shows.
            await ProductAsync(elsewhere, "Cizí", "Kancelář", true, ("main", true, [("3.0.0", true, true)]));
        }

        // The database was closed by the using block above, so the provider opens the file afresh,
        // with only the backend URL set.
        var provider = new CatalogProvider(new FileDbProvider(file.FullName), new SettingsMonitor(new ClientSettings { BackendServerUrl = new Uri(backendServerUrl) }));
        var catalog = await provider.GetAvailableCatalogAsync();
        folder.Delete(true);

        static string Show(AvailableCatalogProduct p) =>
            $"{p.Name}({string.Join(", ", p.Branches.Select(b => $"{b.Name}: {string.Join(" ", b.Versions.Select(v => v.Name + (v.IsLatest ? "*" : "")))}"))})";
        // Suites come first, then the loose products as one last segment; the second case has
        // none, which leaves the trailing " | " in its expected text.
        Assert.Equal(expected, string.Join(" | ", catalog.Suites.Select(s => $"{s.Name}: {string.Join(", ", s.Products.Select(Show))}")
            .Append(string.Join(", ", catalog.Products.Select(Show)))));
    }

    [Fact]
    public async Task Authentication_SessionStartsOverWhenMethodKeyOrUserChanges()
    {
        var settings = new SettingsMonitor(new ClientSettings
        {
            AuthMethod = AuthMethod.ServiceAccount, ServiceKey = "svc-key-1", Username = "svc-agent", AuthServerUrl = servers.UacUrl,
        });
        var clock = new FakeClock();
        using var uac = new UacHttpClient(new JalteniaHttpMessageHandler(NullLogger<JalteniaHttpMessageHandler>.Instance), settings, NullLogger<UacHttpClient>.Instance);
        await using var auth = new AuthenticationService(settings, clock, NullLogger<AuthenticationService>.Instance, uac);
        // The session is read once before starting, and the later asserts show this same object
        // reflects every restart.
        var session = auth.Session;
        await auth.StartAsync(default);

        // StartAsync alone does not sign in; the first clock advance lets the timed sign-in run.
        Assert.False(session.IsLoggedIn);
        await clock.AdvanceAsync(TimeSpan.FromSeconds(1));
        Assert.True(session.IsLoggedIn);
        Assert.Equal(["TORVORIO.Editor"], session.Permissions);

        // A change to the refresh interval alone keeps the session and its token, which the shared
        // uac client still uses successfully.
        settings.Change(s => s.SessionRefreshInterval = TimeSpan.FromMinutes(5));
        Assert.True(session.IsLoggedIn);
        Assert.True((await uac.GetPermissionsAsync()).IsSuccess);

        // svc-key-1 belongs to svc-agent only: the session starts over, its token is dropped and the ticker cannot sign in
        settings.Change(s => s.Username = "bob");
        // Three seconds give the ticker time to try signing in again, and with the mismatched user
        // it cannot.
        await clock.AdvanceAsync(TimeSpan.FromSeconds(3));
        Assert.False(session.IsLoggedIn);
        Assert.Empty(session.Permissions);
        Assert.Null(session.LastRefresh);
        // The dropped token is also gone from the UacHttpClient the service shares, so a direct
        // call now fails.
        Assert.False((await uac.GetPermissionsAsync()).IsSuccess);

        // Anonymous needs no server: the session reports logged in without any clock advance.
        settings.Change(s => s.AuthMethod = AuthMethod.Anonymous);
        Assert.Equal(AuthMethod.Anonymous, session.Method);
        Assert.True(session.IsLoggedIn);
    }

    [Theory]
    [InlineData("00:30:00", 1800_000)]
    [InlineData("1.5h", 5400_000)]
    public void IntervalJsonConverter_ReadsTimeSpansAndNumbersWithUnits(string text, long milliseconds)
    {
        // 1.5h is a number with an hour unit, 1.5 × 3 600 000 ms = 5 400 000 ms; 00:30:00 is plain
        // TimeSpan text for 1 800 000 ms.
        Assert.Equal(TimeSpan.FromMilliseconds(milliseconds), IntervalJsonConverter.Parse(text));
    }

    [Theory]
    [InlineData("5x")]
    public void IntervalJsonConverter_RejectsWhatIsNoInterval(string text)
    {
        // x is no unit the parser accepts, so the call must throw FormatException instead of
        // returning a value.
        Assert.Throws<FormatException>(() => IntervalJsonConverter.Parse(text));
    }
}
