/*
 * Builds a wizard from an array of entries and returns the generated response.
 */
namespace JALTENIA.UpdateClient.Service.Wizard;

public interface IWizardGeneratorService
{
    Task<GenerateWizardResponse> GenerateWizardAsync(GenerateWizardEntry[] entries);
}
