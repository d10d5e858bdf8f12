/*
 * Carries a generated wizard result: its list of steps plus string key-value persistency data.
 */
namespace JALTENIA.UpdateClient.Service.Wizard;

public class GenerateWizardResponse
{
    public List<GenerateWizardStep> Steps { get; set; } = new();
    public Dictionary<string, string> Persistency { get; set; } = new Dictionary<string, string>();
}
