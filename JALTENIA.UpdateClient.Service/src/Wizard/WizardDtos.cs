/*
 * Records for wizard generation: a requested product, branch and version, and the steps returned
 * for it, each holding display entries keyed by persistency key.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Persistency;
using System.Collections.Generic;

namespace JALTENIA.UpdateClient.Service.Wizard
{
    /// <summary>
    /// One requested product and branch pair; the generator skips the pair if either ID is unknown.
    /// </summary>
    public record GenerateWizardEntry(int ProductId, int BranchId, int VersionId);

    public record GenerateWizardStepEntry(
        string PersistencyKey,
        string DisplayName,
        EBranchWizardFieldType Type);

    public record GenerateWizardStep(
        string StepName,
        int BranchId,
        List<GenerateWizardStepEntry> Entries);
}
