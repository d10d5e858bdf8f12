/*
 * Immutable record of an installed product, holding its product, branch and version ids, its path
 * and arguments, and flags for new-version, update and repair state.
 */
namespace JALTENIA.UpdateClient.Service.Persistency
{
	public record InstallationRow(int Id,
		int ProductId,
		int BranchId,
		int VersionId,
		string InstallationPath,
		string InstallationArguments,
		bool NewVersionAvailable,
		int? LatestVersionId,
		bool UpdateFailed,
		bool RepairFailed
	)
	{
		/// <summary>
		/// Parameterless form sets every id to -1, the strings to empty, the flags to false and
		/// LatestVersionId to null.
		/// </summary>
		public InstallationRow() : this(-1, -1, -1, -1, "", "", false, null, false, false)
		{
		}
		public InstallationRow(int productId, int branchId, int versionId, string installationPath, string installationArguments, bool newVersionAvailable, int? latestVersionId, bool updateFailed, bool repairFailed) : this(-1, productId, branchId, versionId, installationPath, installationArguments, newVersionAvailable, latestVersionId, updateFailed, repairFailed)
		{
		}
	}
}
