/*
 * A hosted service runs a ticker that repeatedly downloads the product catalog from the backend
 * and reconciles it into the local persistence database. Each tick resolves a server id from the
 * configured backend URL, fetches the product list, opens a database handle and walks the tree
 * product, branch, version and wizard, then wizard entry. At every level, rows are matched by
 * their server-side id: unknown ones are inserted, matched ones are overwritten with server
 * values, and leftovers are either flagged unavailable (products, branches, versions) or deleted
 * (wizards, entries).
 */
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Persistency;
using Klukule.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Services;

// This background service polls the server for catalog data and updates the local database
// It serves as a cache for the entire client
internal sealed class ServerPollerService : IHostedService, IAsyncDisposable
{
    private readonly IGusHttpClient _gusClient;
    private readonly IPersistencyDbProvider _persistencyProvider;
    private readonly IOptionsMonitor<ClientSettings> _options;
    private readonly IClock _clock;
    /// <summary>
    /// Owns the polling loop; it is built in the constructor, so the lifecycle methods below only
    /// forward to it.
    /// </summary>
    private readonly ITicker _ticker;
    private readonly ILogger _logger;

    public ServerPollerService(IGusHttpClient gusHttpClient, IPersistencyDbProvider persistencyProvider, IOptionsMonitor<ClientSettings> options, IClock clock, ILogger<ServerPollerService> logger)
    {
        _gusClient = gusHttpClient;
        _persistencyProvider = persistencyProvider;
        _options = options;
        _clock = clock;
        _logger = logger;
        
        // Polling starts immediately
        _ticker = clock.AddTicker<ServerPollerService>(TimeSpan.Zero, TickAsync, logger);
    }

    /// <summary>
    /// The host's start and stop calls delegate straight to the ticker, which invokes TickAsync
    /// with the delay it returns.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _ticker.StartAsync();
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _ticker.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await _ticker.DisposeAsync();
    }
    
    /// <summary>
    /// The returned TimeSpan is the wait before the next tick; it is the same on success and
    /// failure, so a failed poll is simply retried after the normal interval.
    /// </summary>
    private async ValueTask<TimeSpan?> TickAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Polling catalog data from server");
        try
        {
            // Rows are scoped to this id; if the backend URL changes between ticks, products
            // stored under the previous id are neither updated nor marked unavailable.
            var serverId = _persistencyProvider.GetServerId(_options.CurrentValue.BackendServerUrl);
            var serverProducts = await _gusClient.GetAvailableProductsAsync(cancellationToken);
            
            // The handle lives until the end of the try block, so every nested reconciliation step
            // shares it.
            using var db = await _persistencyProvider.GetAsync(cancellationToken);
            await UpdateProductsAsync(db, serverProducts.Products, serverId);
        }
        catch (Exception e)
        {
            // Any exception, cancellation included, is logged and swallowed so the ticker keeps
            // running; writes already made before the failure are not undone here.
            _logger.LogError(e, "Failed to poll catalog data from server");
        }
        
        // Read after the work rather than before, so a configuration change made during a poll
        // already applies to the next wait.
        return _options.CurrentValue.DataPollingInterval;
    }

    /// <summary>
    /// Loads this server's stored products once, upserts each server product, then flags leftovers.
    /// Example: stored A, B, C; server sends A, D: A is updated, D inserted, and B and C become
    /// unavailable if they were still available.
    /// </summary>
    private static async Task UpdateProductsAsync(IPersistencyDb db, List<ProductEntryDto> serverProducts, KHash serverId)
    {
        var products = (await db.GetProductsAsync(serverId)).ToList();
        
        // Upsert
        foreach (var product in serverProducts)
        {
            // Linear search per server product; if two stored rows share a ProductId, the first
            // one wins.
            var existing = products.FirstOrDefault(p => p.ProductId == product.ProductId);
            
            // The full range of operations is missing on purpose, we don't want to use this database to fill missing parts
            if (existing == null)
            {
                // The returned local id, not the server ProductId, becomes the parent key for the
                // product's branches.
                var id = await db.InsertProductAsync(new ProductRow(serverId, product.ProductId, product.ProductName, product.ProductExecutable, product.ProductIcon, product.ProductAuthor, product.GlobalLaunchArguments, product.RequiresAdministrator, product.IsService, product.Suite, true, product.ShortcutIconIndex, product.ProductPermission, product.DefaultInstallationPath));
                await UpdateBranchesAsync(db, product.Branches, id);
            }
            else
            {
                // The with-copy keeps columns not listed, such as Id and ServerId, so the local
                // row identity is preserved.
                await db.UpdateProductAsync(existing with
                {
                    ProductName = product.ProductName,
                    ProductExecutable = product.ProductExecutable,
                    ProductAuthor = product.ProductAuthor,
                    LaunchArguments = product.GlobalLaunchArguments,
                    IsService = product.IsService,
                    ProductIcon = product.ProductIcon,
                    RequiresAdministrator = product.RequiresAdministrator,
                    Suite = product.Suite,
                    IsAvailable = true,
                    ShortcutIconIndex = product.ShortcutIconIndex,
                    ProductPermission = product.ProductPermission,
                    DefaultInstallationPath = product.DefaultInstallationPath,
                });
                // Branches are reconciled for existing products too, since branch changes can
                // arrive without product changes.
                await UpdateBranchesAsync(db, product.Branches, existing.Id);
            }
        }
        
        // If this product is no longer available on the server, mark it as unavailable
        var serverProductIds = serverProducts.Select(p => p.ProductId).ToHashSet();
        // Only the snapshot loaded at the start is scanned, so products inserted in this tick are
        // never candidates; branches of a removed product are left untouched.
        foreach (var product in products.Where(product => !serverProductIds.Contains(product.ProductId) && product.IsAvailable))
        {
            await db.UpdateProductAsync(product with
            {
                IsAvailable = false
            });
        }
    }
    
    /// <summary>
    /// Same upsert-then-flag pattern one level down, keyed by the local product id; each branch
    /// also drives its versions and wizards.
    /// </summary>
    private static async Task UpdateBranchesAsync(IPersistencyDb db, List<BranchEntryDto> branches, int productId)
    {
        var dbBranches = (await db.GetBranchesAsync(productId)).ToList();
        
        // Upsert
        foreach (var branch in branches)
        {
            var existing = dbBranches.FirstOrDefault(b => b.BranchId == branch.BranchId);
            
            if (existing == null)
            {
                // Versions and wizards hang off the new local branch id returned by the insert.
                var id = await db.InsertBranchAsync(new BranchRow(productId, branch.BranchId, branch.BranchName, true, branch.BranchPermission));
                await UpdateVersionsAsync(db, branch.Versions, id);
                await UpdateWizardsAsync(db, branch.Wizard, id);
            }
            else
            {
                await db.UpdateBranchAsync(existing with
                {
                    Name = branch.BranchName,
                    IsAvailable = true,
                    BranchPermission = branch.BranchPermission
                });
                await UpdateVersionsAsync(db, branch.Versions, existing.Id);
                await UpdateWizardsAsync(db, branch.Wizard, existing.Id);
            }
        }
        
        // If this branch is no longer present on the server, mark it as unavailable
        var serverBranchIds = branches.Select(b => b.BranchId).ToHashSet();
        // Already-unavailable branches are skipped, so repeated ticks do not rewrite them.
        foreach (var branch in dbBranches.Where(branch => !serverBranchIds.Contains(branch.BranchId) && branch.IsAvailable))
        {
            await db.UpdateBranchAsync(branch with
            {
                IsAvailable = false
            });
            // An empty list makes UpdateWizardsAsync delete every wizard of the removed branch,
            // while its versions stay stored with their availability unchanged.
            await UpdateWizardsAsync(db, new List<BranchWizardFileDto>(), branch.Id);
        }
    }
    
    /// <summary>
    /// Versions have no children, so this level only upserts and flags.
    /// </summary>
    private static async Task UpdateVersionsAsync(IPersistencyDb db, List<VersionEntryDto> versions, int branchId)
    {
        var dbVersions = (await db.GetVersionsAsync(branchId)).ToList();
        
        // Upsert
        foreach (var version in versions)
        {
            var existing = dbVersions.FirstOrDefault(v => v.VersionId == version.VersionId);
            
            if (existing == null)
            {
                // IsLatest is copied as sent; nothing here checks that only one version per branch
                // carries it.
                await db.InsertVersionAsync(new VersionRow(branchId, version.VersionId, version.VersionName, version.IsLatest, true));
            }
            else
            {
                await db.UpdateVersionAsync(existing with
                {
                    VersionName = version.VersionName,
                    IsLatest = version.IsLatest,
                    IsAvailable = true
                });
            }
        }
        
        // If this version no longer exists on the server, mark it as unavailable
        var serverVersionIds = versions.Select(v => v.VersionId).ToHashSet();
        foreach (var version in dbVersions.Where(version => !serverVersionIds.Contains(version.VersionId) && version.IsAvailable))
        {
            await db.UpdateVersionAsync(version with
            {
                IsAvailable = false
            });
        }
    }
    
    /// <summary>
    /// Unlike the levels above, wizards that vanish from the server are deleted rather than
    /// flagged; the server wizard Id is matched against the stored WizardId.
    /// </summary>
    private static async Task UpdateWizardsAsync(IPersistencyDb db, List<BranchWizardFileDto> wizards, int branchId)
    {
        var dbWizards = (await db.GetWizardsAsync(branchId)).ToList();
        
        // Upsert
        foreach (var wizard in wizards)
        {
            var existing = dbWizards.FirstOrDefault(w => w.WizardId == wizard.Id);
            
            if (existing == null)
            {
                var id = await db.InsertWizardAsync(new WizardFileRow(branchId, wizard.Id, wizard.FileName, wizard.Format));
                // Entries are keyed by the new local wizard id.
                await UpdateWizardEntriesAsync(db, wizard.Entries, id);
            }
            else
            {
                await db.UpdateWizardAsync(existing with
                {
                    FileName = wizard.FileName,
                    Format = wizard.Format
                });
                await UpdateWizardEntriesAsync(db, wizard.Entries, existing.Id);
            }
        }
        
        // If this wizard is no longer available, delete it
        // It is cascaded into the entries table so no need to delete the entries
        var serverWizardIds = wizards.Select(w => w.Id).ToHashSet();
        // There is no availability filter here: every stored wizard whose WizardId the server no
        // longer lists is removed.
        foreach (var wizard in dbWizards.Where(wizard => !serverWizardIds.Contains(wizard.WizardId)))
        {
            await db.DeleteWizardAsync(wizard.Id);
        }
    }
    
    /// <summary>
    /// The leaf level matches entries by server Id against EntryId, rewriting every server-supplied
    /// field on a match.
    /// </summary>
    private static async Task UpdateWizardEntriesAsync(IPersistencyDb db, List<BranchWizardFileEntryDto> entries, int wizardId)
    {
        var dbEntries = (await db.GetWizardEntriesAsync(wizardId)).ToList();
        
        // Upsert
        foreach (var entry in entries)
        {
            var existing = dbEntries.FirstOrDefault(e => e.EntryId == entry.Id);
            
            if (existing == null)
            {
                await db.InsertWizardEntryAsync(new WizardFileEntryRow(wizardId, entry.Id, entry.Order, entry.Key, entry.DefaultValue, entry.DisplayName, entry.Type, entry.PersistenceId));
            }
            else
            {
                await db.UpdateWizardEntryAsync(existing with
                {
                    Order = entry.Order,
                    Key = entry.Key,
                    DefaultValue = entry.DefaultValue,
                    DisplayName = entry.DisplayName,
                    Type = entry.Type,
                    PersistenceId = entry.PersistenceId
                });
            }
        }
        
        // If this entry is no longer available, delete it
        var serverEntryIds = entries.Select(e => e.Id).ToHashSet();
        // Stored entries missing from the server list are deleted by their local Id; when a whole
        // wizard is dropped, the database cascade described above removes them instead.
        foreach (var entry in dbEntries.Where(entry => !serverEntryIds.Contains(entry.EntryId)))
        {
            await db.DeleteWizardEntryAsync(entry.Id);
        }
    }
}
