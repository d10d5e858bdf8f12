/*
 * Builds the wizard for a set of product and branch requests from the persistency database. One
 * database handle from the injected provider serves the whole call. The response starts with every
 * stored persistency value. Each request whose product and branch both exist becomes one step,
 * whose entries come from all wizard files of the branch, in order. Keys not yet in the dictionary
 * receive the entry's default value, so stored values take precedence over defaults.
 */
using JALTENIA.UpdateClient.Service.Persistency;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace JALTENIA.UpdateClient.Service.Wizard
{
    internal class WizardGeneratorService : IWizardGeneratorService
    {
        private IPersistencyDbProvider _provider = null;

        #region CONSTRUCTOR
        public WizardGeneratorService(IPersistencyDbProvider provider)
        {
            _provider = provider;
        }
        #endregion //CONSTRUCTOR

        public async Task<GenerateWizardResponse> GenerateWizardAsync(
            GenerateWizardEntry[] entries)
        {
            using (IPersistencyDb db = await _provider.GetAsync())
            {
                // Start with all stored persistency values.
                GenerateWizardResponse response = new GenerateWizardResponse
                {
                    Persistency = (await db.GetPersistencyAsync()).
                                        ToDictionary(x => x.Key, x => x.Value)
                };
                foreach(GenerateWizardEntry entry in entries)
                {
                    ProductRow product = await db.GetProductAsync(entry.ProductId);
                    // A missing product or branch drops the request without an error, and no step
                    // is produced for it.
                    if (product == null)
                    {
                        continue;
                    }

                    BranchRow branch = await db.GetBranchAsync(entry.BranchId);
                    if(branch == null)
                    {
                        continue;
                    }

                    string stepName = product.ProductName;
                    // For example, Suite "Tools" and ProductName "Editor" give the step name
                    // "Tools - Editor", and an empty Suite leaves just "Editor".
                    if(product.Suite.Length > 0)
                    {
                        stepName = product.Suite + " - " + stepName;
                    }
                    var stepEntries = new List<GenerateWizardStepEntry>();

                    var wizards = await db.GetWizardsAsync(branch.Id);
                    foreach (WizardFileRow wizard in wizards) 
                    {
                        var wizardEntries = await db.GetWizardEntriesAsync(wizard.Id);
                        foreach(WizardFileEntryRow wizardEntry in wizardEntries)
                        {
                            stepEntries.Add(new GenerateWizardStepEntry(
                                PersistencyKey: wizardEntry.PersistenceId,
                                DisplayName: wizardEntry.DisplayName,
                                Type: wizardEntry.Type));
                            // A key already loaded from storage or added by an earlier entry keeps
                            // its first value, though the duplicate entry is still listed in the
                            // step.
                            if (!response.Persistency.ContainsKey(wizardEntry.PersistenceId))
                            {
                                response.Persistency.Add(
                                    wizardEntry.PersistenceId,
                                    wizardEntry.DefaultValue);
                            }
                        }
                    }
                    // The step is added even when the branch has no wizard entries, giving an
                    // empty entry list.
                    response.Steps.Add(new GenerateWizardStep(
                        StepName: stepName,
                        BranchId: branch.Id,
                        Entries: stepEntries));
                }
                return response;
            }
        }
    }
}
