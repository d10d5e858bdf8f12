/*
 * Runs one lease that looks up an installation and a target version, then fetches the changelog
 * between the installed version and the target from the update server. ExecuteAsync resolves the
 * installation, its current version, branch and product from the database, and fails if any lookup
 * returns null. It returns either the changelog text or its URL, depending on the request.
 */
using JALTENIA.UpdateClient.Service.Http.Clients;
using JALTENIA.UpdateClient.Service.Persistency;

namespace JALTENIA.UpdateClient.Service.Leases.Handlers;

internal class ChangelogHandler : LeaseHandler<ChangelogRequest> {
  private readonly ILeaseLoggerFactory _leaseLoggerFactory;
  private readonly IPersistencyDbProvider _persistencyDbProvider;
  private readonly IGusHttpClient _gusHttpClient;
  private ILogger _logger;

  public ChangelogHandler(ILeaseLoggerFactory leaseLoggerFactory, IPersistencyDbProvider persistencyDbProvider,
    IGusHttpClient gusHttpClient) {
    _leaseLoggerFactory = leaseLoggerFactory;
    _persistencyDbProvider = persistencyDbProvider;
    _gusHttpClient = gusHttpClient;
  }

  /// <summary>
  /// The logger factory is disposed in the outer finally block on every exit, including rethrown
  /// exceptions.
  /// </summary>
  protected override async Task<LeaseResult> ExecuteAsync(string leaseId, ChangelogRequest message,
    CancellationToken cancellationToken) {
    var leaseLoggerFactory = _leaseLoggerFactory.CreateLoggerFactory(leaseId);
    try {
      _logger = leaseLoggerFactory.CreateLogger<ChangelogHandler>();
      try {
        _logger.LogInformation("Starting changelog fetch lease {LeaseId} - {@Data}", leaseId, message);

        using var db = await _persistencyDbProvider.GetAsync(cancellationToken);

        // The installation and target version are checked first, because the current version,
        // branch and product are looked up from the installation's own ids.
        var installation = await db.GetInstallationAsync(message.InstallationId);
        var targetVersion = await db.GetVersionAsync(message.TargetVersionId);
        if (installation == null || targetVersion == null) {
          _logger.LogError("Installation or version not found");
          return LeaseResult.Failed;
        }

        var currentVersion = await db.GetVersionAsync(installation.VersionId);
        var branch = await db.GetBranchAsync(installation.BranchId);
        var product = await db.GetProductAsync(installation.ProductId);

        if (branch == null || product == null || currentVersion == null) {
          _logger.LogError("Branch, version or product not found");
          return LeaseResult.Failed;
        }

        _logger.LogInformation("Fetching changelog for {Product} {Branch} {CurrentVersion} -> {TargetVersion}",
          product.ProductName, branch.Name, currentVersion.VersionName, targetVersion.VersionName);
        // The changelog is fetched even when only the URL is requested, so a URL is returned only
        // if this fetch succeeds.
        var changelog =
          await _gusHttpClient.GetChangelistAsync(branch.BranchId, currentVersion.VersionName, targetVersion.VersionName, "", cancellationToken);

        if (changelog == null) {
          _logger.LogError("Failed to fetch changelog");
          return LeaseResult.Failed;
        }

        // Only one of the result's two fields is set; the other keeps its default.
        return message.ReturnUrl
          ? new LeaseResult(new ChangelogResult { ChangelogUrl = _gusHttpClient.GetChangelistUrl(branch.BranchId, currentVersion.VersionName, targetVersion.VersionName, "") })
          : new LeaseResult(new ChangelogResult { Changelog = changelog });
      }
      catch (Exception ex) {
        _logger.LogError(ex, "Uncaught exception");
        throw;
      }
    }
    finally {
      leaseLoggerFactory?.Dispose();
    }
  }
}

/// <summary>
/// Input for a changelog lease; ReturnUrl chooses between the changelog URL and the text itself.
/// </summary>
public class ChangelogRequest {
  public int InstallationId { get; set; }
  public int TargetVersionId { get; set; }
  public bool ReturnUrl { get; set; }
}

/// <summary>
/// The unset field stays at its default: ChangelogUrl is null when the text is returned, and
/// Changelog is empty when the URL is returned.
/// </summary>
public class ChangelogResult {
  public Uri ChangelogUrl { get; set; } = null!;
  public string Changelog { get; set; } = string.Empty;
}
