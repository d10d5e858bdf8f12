/*
 * Runs two periodic update loops as a hosted service. The first checks the server for a newer
 * agent version and queues a self-update lease. The second walks every stored installation, queues
 * a check-updates lease for each one and, when auto-install is on, queues an update lease. Only
 * the self-update ticker is started at startup; the installation ticker is started once, after the
 * first self-update tick ends or is skipped. Both tick bodies take one shared semaphore, so a
 * self-update check and an installation scan never run at the same time. Each tick returns its
 * next delay, read from the current settings.
 */
using Klukule.IO;
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Leases;
using JALTENIA.UpdateClient.Service.Leases.Handlers;
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Utilities;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Service.Services;

internal class AutoUpdateService : IHostedService, IAsyncDisposable
{
    private readonly IOptionsMonitor<ClientSettings> _options;
    private readonly IClock _clock;
    private readonly ITicker _tickerSelfUpdate;
    private readonly ITicker _tickerInstalledUpdate;

    private readonly IPersistencyDbProvider _persistencyProvider;
    private readonly ILeaseManager _leaseManager;
    private readonly IGusHttpClient _gusHttpClient;
    private readonly ILogger _logger;

    /// <summary>
    /// Count of one makes the two tick bodies mutually exclusive, so a self-update that is being
    /// awaited holds off any installation scan until it finishes.
    /// </summary>
    private readonly SemaphoreSlim _updateSemaphore = new(1, 1);

    /// <summary>
    /// Read and set only in TickSelfUpdateAsync, whose skip path and finally block both use it to
    /// start the installation ticker a single time.
    /// </summary>
    private bool _selfUpdateCheckDone = false;

    public AutoUpdateService(IOptionsMonitor<ClientSettings> options, IClock clock, ILogger<AutoUpdateService> logger,
        IPersistencyDbProvider persistencyProvider, ILeaseManager leaseManager, IGusHttpClient gusHttpClient)
    {
        _options = options;
        _clock = clock;
        _logger = logger;
        _persistencyProvider = persistencyProvider;
        _leaseManager = leaseManager;
        _gusHttpClient = gusHttpClient;

        // Both tickers are created here, but only the self-update one is started in StartAsync;
        // the other is started from TickSelfUpdateAsync.
        _tickerSelfUpdate = clock.AddTicker<AutoUpdateService>(TimeSpan.Zero, TickSelfUpdateAsync, logger);
        _tickerInstalledUpdate = clock.AddTicker<AutoUpdateService>(TimeSpan.Zero, TickInstalledUpdateAsync, logger);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // The installation ticker is left stopped so that the agent's own update check runs before
        // any installation is touched.
        await _tickerSelfUpdate.StartAsync();
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _tickerSelfUpdate.StopAsync();
        await _tickerInstalledUpdate.StopAsync();
    }

    private async ValueTask<TimeSpan?> TickSelfUpdateAsync(CancellationToken cancellationToken)
    {
        // A zero interval or the global flag turns self-update off. The tick still starts the
        // installation ticker on first use and then re-polls every second, so a later non-zero
        // interval in the settings is noticed within about a second.
        if (_options.CurrentValue.SelfUpdateCheckInterval == TimeSpan.Zero || ClientApp.DisableSelfUpdate)
        {
            if (!_selfUpdateCheckDone)
            {
                _selfUpdateCheckDone = true;
                await _tickerInstalledUpdate.StartAsync();
            }
            return TimeSpan.FromSeconds(1);
        }

        // Wait for any previous update check to finish, as well as ensure that we don't have any overlapping update checks
        await _updateSemaphore.WaitAsync(cancellationToken);
        try
        {
            _logger.LogInformation("Checking for self-updates");

            // For now we don't really have any concept of release channels, so we always use the latest release
            var response = await _gusHttpClient.GetLatestAgentVersionAsync(cancellationToken);
            if (response is not null)
            {
                // Any version that differs counts as an update, older ones included; for example,
                // an agent running 1.2.0 with the server reporting 1.1.0 queues a move to 1.1.0.
                var latestVersion = SemVer.Parse(response.Version);
                if (latestVersion != ClientApp.Version)
                {
                    _logger.LogInformation("Update available - new version is {NewVersion}", latestVersion);

                    // DownloadPath is resolved against the client's base address by Uri rules, so
                    // a relative path is appended to the base and an absolute URI replaces it.
                    var downloadUrl = new Uri(_gusHttpClient.BaseAddress, response.DownloadPath);

                    var setupLease = new TypedLease<SelfUpdateRequest, SelfUpdateResponse>
                    {
                        Id = LeaseId.Generate(LeaseIdFlags.Automated).ToString(),
                        Payload = new SelfUpdateRequest
                        {
                            Version = latestVersion,
                            DownloadUrl = downloadUrl,
                        },
                    };

                    _logger.LogInformation("Starting self-update to version {NewVersion} (ID = {LeaseId})", latestVersion, setupLease.Id);
                    _leaseManager.AddLease(setupLease);

                    // The semaphore stays held while the self-update lease runs, which keeps the
                    // installation ticker from starting an update in parallel.
                    await setupLease.WaitForCompletionAsync(cancellationToken);
                    // We don't really need to log anything here, as the lease itself will log its outcome
                }
                else
                {
                    _logger.LogInformation("No self-update available");
                }
            }
            else
            {
                _logger.LogWarning("Failed to check for self-updates - no or invalid response from server");
            }
        }
        finally
        {
            _updateSemaphore.Release();

            // Placed in finally so the installation ticker still starts when the check throws or
            // the server gives no answer. It runs after Release so the first installation tick can
            // take the semaphore.
            if (!_selfUpdateCheckDone)
            {
                _selfUpdateCheckDone = true;
                await _tickerInstalledUpdate.StartAsync();
            }
        }

        // Read again after the check, so an interval changed to zero in the meantime sends the
        // next tick down the skip path.
        return _options.CurrentValue.SelfUpdateCheckInterval;
    }

    private async ValueTask<TimeSpan?> TickInstalledUpdateAsync(CancellationToken cancellationToken)
    {
        // A zero interval pauses installation checks; the tick re-polls every second until a
        // non-zero interval is set.
        if (_options.CurrentValue.AutoUpdateCheckInterval == TimeSpan.Zero)
        {
            return TimeSpan.FromSeconds(1);
        }

        // Wait for any previous update check to finish, as well as ensure that we don't have any overlapping update checks
        await _updateSemaphore.WaitAsync(cancellationToken);
        try
        {
            var doInstall = _options.CurrentValue.AutoInstallUpdates;
            // Products are stored per backend server, so the configured URL picks which server's
            // product list is used to filter installations.
            var serverId = _persistencyProvider.GetServerId(_options.CurrentValue.BackendServerUrl);
            using var db = await _persistencyProvider.GetAsync(cancellationToken);

            // Materialized once because the loop runs All against it for every installation.
            var currentProducts = (await db.GetProductsAsync(serverId)).ToList();
            var installations = await db.GetInstallationsAsync();

            foreach (var installation in installations)
            {
                // All is true on an empty list, so when this server has no stored products every
                // installation is skipped.
                if (currentProducts.All(p => p.Id != installation.ProductId))
                {
                    _logger.LogInformation("Skipping installation {InstallationId} - product {ProductId} not found on current server", installation.Id, installation.ProductId);
                    continue;
                }

                _logger.LogInformation("Checking for updates to installation {InstallationId}", installation.Id);

                var checkUpdateLease = new TypedLease<CheckUpdatesRequest, CheckUpdatesResult>
                {
                    Id = LeaseId.Generate(LeaseIdFlags.Automated).ToString(),
                    Payload = new CheckUpdatesRequest
                    {
                        InstallationId = installation.Id,
                    },
                };
                // The check lease is queued for each matching installation whether or not
                // auto-install is on.
                _leaseManager.AddLease(checkUpdateLease);

                // In check-only mode the tick does not wait for the lease, so all checks are
                // queued without the tick waiting on any of them.
                if (!doInstall)
                {
                    // Don't install the updates, just check if there are any
                    continue;
                }

                // With auto-install on, each check is awaited in turn, so installations are
                // handled one after another inside the semaphore.
                await checkUpdateLease.WaitForCompletionAsync(cancellationToken);
                // A failed lease or one that produced no output skips only this installation; the
                // rest of the loop goes on.
                if (checkUpdateLease.Outcome != LeaseOutcome.Success || checkUpdateLease.Output is null)
                {
                    _logger.LogWarning("Failed to check for updates to installation {InstallationId} - lease ended up in {State} state", installation.Id, checkUpdateLease.Outcome);
                    continue;
                }

                // The product record is loaded again to get the executable name needed for the
                // running-process test.
                var product = await db.GetProductAsync(installation.ProductId);
                if (product is null)
                {
                    _logger.LogWarning("Failed to check for updates to installation {InstallationId} - product {ProductId} not found", installation.Id, installation.ProductId);
                    continue;
                }

                var installationPath = new DirectoryReference(installation.InstallationPath);
                // Note: This is technically a race condition, but given that games are usually only updated rarely and the game has to be manually started
                //       by the user directly it is - if improbable - very unlikely that this will be an issue in practice.
                //       There's nothing much we can do about it anyway as it could also happen that the game is started directly after we check if it's running.
                if (ProcessHelper.IsProcessRunning(FileReference.Combine(installationPath, product.ProductExecutable), out var processes))
                {
                    _logger.LogInformation("Skipping update for installation {InstallationId} - process is running under PIDs @{PIDs}", installation.Id, processes.Select(p => p.Id).ToArray());
                    continue;
                }

                if (!checkUpdateLease.Output.IsUpdateAvailable)
                {
                    _logger.LogInformation("No update available for installation {InstallationId}", installation.Id);
                    continue;
                }

                _logger.LogInformation("Update available for installation {InstallationId} - new version is {NewVersion}",
                    installation.Id, checkUpdateLease.Output.LatestVersionName);

                // Non-interactive and not started afterwards, and pinned to the version ID the
                // check returned, not to whatever is latest when it runs.
                var updateLease = new TypedLease<UpdateRequest, UpdateResult>
                {
                    Id = LeaseId.Generate(LeaseIdFlags.Automated).ToString(),
                    Payload = new UpdateRequest
                    {
                        InstallationId = installation.Id,
                        IsInteractive = false,
                        StartAfterUpdate = false,
                        VersionId = checkUpdateLease.Output.LatestVersionId,
                    },
                };

                _logger.LogInformation("Starting update for installation {InstallationId} to version {NewVersion} (ID = {LeaseId})",
                    installation.Id, checkUpdateLease.Output.LatestVersionName, updateLease.Id);

                // Not awaited, so the semaphore is released while updates may still be running in
                // the lease manager.
                _leaseManager.AddLease(updateLease);

                // We don't really need to log anything here, as the lease itself will log its outcome
            }
        }
        finally
        {
            _updateSemaphore.Release();
        }

        return _options.CurrentValue.AutoUpdateCheckInterval;
    }

    /// <summary>
    /// The semaphore is disposed last, after both tickers whose callbacks use it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _tickerSelfUpdate.DisposeAsync();
        await _tickerInstalledUpdate.DisposeAsync();
        _updateSemaphore.Dispose();
    }
}
