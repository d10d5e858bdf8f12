using Klukule.IO;

using Microsoft.Extensions.Options;

using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Utilities;

namespace JALTENIA.UpdateClient.Service.Catalog;

/// <summary>
/// Builds both catalog views from the persistency DB. The backend URL is read from the options on
/// every call, so a settings change applies to the next request.
/// </summary>
internal class CatalogProvider : ICatalogProvider
{
  private IPersistencyDbProvider PersistencyProvider;
  private IOptionsMonitor<ClientSettings> Options;

  /// <summary>
  /// Constructor. Called by the IOC container.
  /// </summary>
  /// <param name="persistencyProvider">IPersistencyDB provider for catalog data</param>
  /// <param name="options">The client settings.</param>
  public CatalogProvider(IPersistencyDbProvider persistencyProvider, IOptionsMonitor<ClientSettings> options)
  {
    this.PersistencyProvider = persistencyProvider;
    this.Options = options;
  }

  #region ICatalogProvider Implementation

  /// <summary>
  /// Get the available catalog data from the persistent DB.
  /// </summary>
  /// <returns>Available catalog data</returns>
  public async Task<AvailableCatalogResponse> GetAvailableCatalogAsync(CancellationToken cancellationToken = default)
  {
    using var db = await PersistencyProvider.GetAsync(cancellationToken);
    // Only products stored for the currently configured backend server are listed.
    var serverId = PersistencyProvider.GetServerId(Options.CurrentValue.BackendServerUrl);

    var cat = new AvailableCatalogResponse();
    var allProducts = await db.GetProductsAsync(serverId);
    foreach (var product in allProducts.Where(x => x.IsAvailable))
    {
      // Suites are suite names - there is no suite distribution
      // and they end up being "just" another enumeration option
      AvailableCatalogSuite suite = null;
      if (!string.IsNullOrEmpty(product.Suite))
      {
        // Suites are matched by exact, case-sensitive name. A suite is created before it is known
        // whether this product will be kept, which is why empty suites are removed after the loop.
        suite = cat.Suites.Find(s => s.Name == product.Suite);
        if (suite == null)
        {
          suite = new AvailableCatalogSuite { Name = product.Suite };
          cat.Suites.Add(suite);
        }
      }

      // A product is a top-level item.
      var item = new AvailableCatalogProduct() { Id = product.Id, Name = product.ProductName };
      // A permission that is only whitespace counts as none, and stored values are trimmed.
      if (!string.IsNullOrWhiteSpace(product.ProductPermission?.Trim()))
      {
        item.RequiredPermissions.Add(product.ProductPermission.Trim());
      }

      // Add installation path from product, if it exists. In rare cases it might be missing
      // like for the Stick-On and Passport product, which will fall back to the entered provision
      // key value as path for an installation.
      item.DefaultInstallationPath = "";
      if (!string.IsNullOrWhiteSpace(product.DefaultInstallationPath?.Trim()))
      {
        // Variables are expanded before normalizing, so normalization works on the real folder
        // path.
        DirectoryReference dir = new(ResolvePathVariables(product.DefaultInstallationPath.Trim()));
        item.DefaultInstallationPath = dir.ToNormalizedPath();
      }

      // Becomes true only when some available branch has at least one available version.
      bool bHasAnyVersions = false;
      var allBranchesForProduct = await db.GetBranchesAsync(product.Id);
      // Query available branches for the product just progressed
      foreach (var branch in allBranchesForProduct.Where(x => x.IsAvailable))
      {
        // Create a leaf entry for the branch
        var iBranch = new AvailableCatalogBranch() { Id = branch.Id, Name = branch.Name };
        // A branch stays listed even with no available versions, as long as another branch of the
        // product has one.
        item.Branches.Add(iBranch);

        // Add required permissions of the branch.
        if (!string.IsNullOrWhiteSpace(branch.BranchPermission?.Trim()))
        {
          iBranch.RequiredPermissions.Add(branch.BranchPermission.Trim());
        }

        // Query remaining points going into the tree deeper - to the versions!
        var allVersions = await db.GetVersionsAsync(branch.Id);
        foreach (var version in allVersions.Where(x=>x.IsAvailable))
        {
          bHasAnyVersions = true;
          iBranch.Versions.Add(new AvailableCatalogVersion { Id = version.Id, Name = version.VersionName, IsLatest = version.IsLatest });
        }
      }
      
      // Add the product to the suite, if it has one
      if (bHasAnyVersions)
      {
        if (suite != null)
        {
          suite.Products.Add(item);
        }
        else
        {
          cat.Products.Add(item);
        }
        suite = null;
      }
    }
    // Suites that were emptied by filters (permission or version availability) shouldn't
    // surface since it's a needless (see empty screen with no options available) choice for
    // users.
    cat.Suites.RemoveAll(s => s.Products.Count == 0);
    return cat;
  }

  /// <summary>
  /// Get the installed catalog data for the current provider.
  /// </summary>
  public async Task<InstalledCatalogResponse> GetInstalledCatalogAsync(CancellationToken cancellationToken = default)
  {
    using var db = await PersistencyProvider.GetAsync(cancellationToken);

    var cat = new InstalledCatalogResponse();
    // Installations from every server are listed. IsFromCurrentServer marks those that belong to
    // the configured backend.
    var installations = await db.GetInstallationsAsync();

    var serverId = PersistencyProvider.GetServerId(Options.CurrentValue.BackendServerUrl);
    foreach (var installation in installations)
    {
      var product = await db.GetProductAsync(installation.ProductId);
      // If the product, branch or version row is missing, the installation is left out of the
      // result without notice.
      if (product == null)
      {
        continue;
      }

      var branch = await db.GetBranchAsync(installation.BranchId);
      if (branch == null)
      {
        continue;
      }

      var version = await db.GetVersionAsync(installation.VersionId);
      if (version == null)
      {
        continue;
      }

      var item = new InstalledCatalogEntry
      {
        InstallationId = installation.Id,
        Icon = product.ProductIcon,
        Name = product.ProductName,
        Version = version.VersionName,
        BranchName = branch.Name,
        IsNewVersionAvailable = installation.NewVersionAvailable,
        NewVersionId = installation.LatestVersionId,
        IsService = product.IsService,
        InstallationPath = installation.InstallationPath,
        IsFromCurrentServer = product.ServerId == serverId,
        HasRepairFailed = installation.RepairFailed,
        HasUpdateFailed = installation.UpdateFailed
      };
      cat.Add(item);
    }

    return cat;
  }
    
  /// <summary>
  /// Resolve special variables within paths, like %APPDATA% and others.
  /// </summary>
  /// <param name="path">The path with variables</param>
  /// <returns>The corrected path.</returns>
  private static string ResolvePathVariables(string path)
  {
    // Matching ignores case, so "%ProgramFiles%\App" is expanded too. Only these four tokens are
    // replaced, and any other %NAME% stays as written. %PROGRAMFILES% cannot match inside
    // %PROGRAMFILES(X86)% because the character after the name differs.
    path = path.Replace("%PROGRAMFILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase);
    path = path.Replace("%PROGRAMFILES(X86)%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase);
    path = path.Replace("%PROGRAMDATA%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase);
    path = path.Replace("%WINDIR%", Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase);
    return path;
  }
  #endregion // ICatalogProvider Implementation
}
