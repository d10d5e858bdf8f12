/*
 * Declares the asynchronous storage contract for the update client's local records: products,
 * branches, versions, wizard files with their entries, installations, and two key/value stores,
 * one global and one per installation. The filtered getters show the parent links: branches by
 * product, versions and wizard files by branch, entries by wizard, and installation settings by
 * installation. The contract extends IDisposable, so whoever holds an instance disposes of it when
 * done.
 */
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public interface IPersistencyDb : IDisposable
{
    #region Product

    Task<IEnumerable<ProductRow>> GetProductsAsync();
    /// <summary>
    /// Filters products by a KHash server id, the form IPersistencyDbProvider.GetServerId derives
    /// from a server Uri.
    /// </summary>
    Task<IEnumerable<ProductRow>> GetProductsAsync(KHash serverId);
    Task<ProductRow> GetProductAsync(int rowId);
    
    /// <summary>
    /// Unlike the filtered getter above, this lookup takes the server id as a Guid rather than a
    /// KHash.
    /// </summary>
    [Obsolete("Used for migration purposes only - will be moved to separate interface later")]
    Task<ProductRow> GetProductByServerIdAsync(Guid serverId);
    Task UpdateProductAsync(ProductRow product);
    /// <summary>
    /// Inserts return an int, while updates take the whole row and return nothing; deletes and
    /// single-row getters take an int row id.
    /// </summary>
    Task<int> InsertProductAsync(ProductRow product);
    Task DeleteProductAsync(int id);
    #endregion
    #region Branch

    Task<IEnumerable<BranchRow>> GetBranchesAsync();
    Task<IEnumerable<BranchRow>> GetBranchesAsync(int productId);
    Task<BranchRow> GetBranchAsync(int id);
    
    /// <summary>
    /// The string server id is looked up within the given product row id, so both are required.
    /// </summary>
    [Obsolete("Used for migration purposes only - will be moved to separate interface later")]
    Task<BranchRow> GetBranchByServerIdAsync(int productId, string serverId);
    Task<int> InsertBranchAsync(BranchRow branch);
    Task UpdateBranchAsync(BranchRow branch);
    Task DeleteBranchAsync(int id);
    #endregion
    #region Version

    Task<IEnumerable<VersionRow>> GetVersionsAsync();
    Task<IEnumerable<VersionRow>> GetVersionsAsync(int branchId);
    Task<VersionRow> GetVersionAsync(int id);
    
    /// <summary>
    /// As with branches, the version's string server id is looked up within the given branch row
    /// id.
    /// </summary>
    [Obsolete("Used for migration purposes only - will be moved to separate interface later")]
    Task<VersionRow> GetVersionByServerIdAsync(int branchId, string serverId);
    Task<int> InsertVersionAsync(VersionRow version);
    Task UpdateVersionAsync(VersionRow version);
    Task DeleteVersionAsync(int id);
    #endregion
    #region Persistency

    Task<IEnumerable<PersistencyRow>> GetPersistencyAsync();
    Task<PersistencyRow> GetPersistencyAsync(int id);
    /// <summary>
    /// Global settings can be read by row id or by string key.
    /// </summary>
    Task<PersistencyRow> GetPersistencyAsync(string key);
    Task<int> InsertPersistencyAsync(PersistencyRow persistency);
    /// <summary>
    /// Lets a caller store a bare key/value pair without building a PersistencyRow first.
    /// </summary>
    Task<int> InsertPersistencyAsync(string key, string value);
    Task UpdatePersistencyAsync(PersistencyRow persistency);
    Task DeletePersistencyAsync(int id);
    #endregion
    #region WizardFile

    Task<IEnumerable<WizardFileRow>> GetWizardsAsync(int branchId);
    Task<int> InsertWizardAsync(WizardFileRow wizard);
    Task UpdateWizardAsync(WizardFileRow wizard);
    Task DeleteWizardAsync(int id);
    #endregion
    #region WizardFileEntry

    Task<IEnumerable<WizardFileEntryRow>> GetWizardEntriesAsync(int wizardId);
    Task<int> InsertWizardEntryAsync(WizardFileEntryRow entry);
    Task UpdateWizardEntryAsync(WizardFileEntryRow entry);
    Task DeleteWizardEntryAsync(int id);
    #endregion
    #region Installation

    Task<IEnumerable<InstallationRow>> GetInstallationsAsync();
    Task<InstallationRow> GetInstallationAsync(int id);
    Task<int> InsertInstallationAsync(InstallationRow installation);
    Task UpdateInstallationAsync(InstallationRow installation);
    Task DeleteInstallationAsync(int id);
    #endregion
    #region InstallationPersistency

    Task<IEnumerable<InstallationPersistencyRow>> GetInstallationPersistencyAsync(int installationId);
    /// <summary>
    /// The key is looked up within one installation, so the same key can be read separately for
    /// each installation id.
    /// </summary>
    Task<InstallationPersistencyRow> GetInstallationPersistencyAsync(int installationId, string key);
    Task<int> InsertInstallationPersistencyAsync(InstallationPersistencyRow persistency);
    /// <summary>
    /// Mirrors the global two-argument insert, adding the installation id that owns the pair.
    /// </summary>
    Task<int> InsertInstallationPersistencyAsync(int installationId, string key, string value);
    Task UpdateInstallationPersistencyAsync(InstallationPersistencyRow persistency);
    Task DeleteInstallationPersistencyAsync(int id);
    #endregion
}
