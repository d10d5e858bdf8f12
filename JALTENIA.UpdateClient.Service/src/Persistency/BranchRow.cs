/*
 * Immutable record holding one branch's fields, with two shorthand constructors that set Id to -1.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public record BranchRow(int Id, int ProductId, Guid BranchId, string Name, bool IsAvailable, string BranchPermission)
{
    
    public BranchRow()
        : this(-1, -1, Guid.Empty, "", false, "")
    {
    }

    /// <summary>
    /// Takes every field except Id, which becomes -1.
    /// </summary>
    public BranchRow(int productId, Guid branchId, string name, bool isAvailable, string branchPermission)
        : this(-1, productId, branchId, name, isAvailable, branchPermission)
    {
    }
}
