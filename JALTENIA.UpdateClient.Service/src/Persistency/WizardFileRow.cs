/*
 * Immutable record naming one wizard file and its format, with shorthand constructors that set Id
 * to -1.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public record WizardFileRow(int Id, int BranchId, Guid WizardId, string FileName, EBranchWizardFileFormat Format)
{
    
    /// <summary>
    /// Format defaults to EBranchWizardFileFormat.Unknown, and both ids default to -1.
    /// </summary>
    public WizardFileRow()
        : this(-1, -1, Guid.Empty, "", EBranchWizardFileFormat.Unknown)
    {
    }

    public WizardFileRow(int branchId, Guid wizardId, string fileName, EBranchWizardFileFormat format)
        : this(-1, branchId, wizardId, fileName, format)
    {
    }
}
