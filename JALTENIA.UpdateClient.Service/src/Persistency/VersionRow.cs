/*
 * Immutable record holding one version's fields, with two shorthand constructors that set Id to
 * -1.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public record VersionRow(int Id, int BranchId, Guid VersionId, string VersionName, bool IsLatest, bool IsAvailable)
{
    
    /// <summary>
    /// Both ids are -1, with Guid.Empty, an empty name and both flags false.
    /// </summary>
    public VersionRow()
        : this(-1, -1, Guid.Empty, "", false, false)
    {
    }

    public VersionRow(int branchId, Guid versionId, string versionName, bool isLatest, bool isAvailable)
        : this(-1, branchId, versionId, versionName, isLatest, isAvailable)
    {
    }
}
