/*
 * Response shape for the installed catalog: a plain list with one entry per installation, each
 * carrying display names, branch, path and update or repair status flags.
 */
namespace JALTENIA.UpdateClient.Service.Catalog;

public class InstalledCatalogResponse : List<InstalledCatalogEntry>
{
}

public class InstalledCatalogEntry
{
  public string Icon { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public string Version { get; set; } = string.Empty;
  public string BranchName { get; set; } = string.Empty;
  public string InstallationPath { get; set; } = string.Empty;
  public int InstallationId { get; set; }

  public bool IsNewVersionAvailable { get; set; }
  public int? NewVersionId { get; set; }

  public bool IsService { get; set; }
  /// <summary>
  /// True when the product belongs to the backend server configured now; entries from other servers
  /// are still listed.
  /// </summary>
  public bool IsFromCurrentServer { get; set; }
  public bool HasUpdateFailed { get; set; }
  public bool HasRepairFailed { get; set; }
}
