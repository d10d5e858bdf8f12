/*
 * Turns each wizard of a branch into a configuration file inside the installation folder. For
 * every wizard it loads its entries, sorts them by Order, takes the value stored in the given map
 * under the entry's persistence id or else the entry's default, and renders the pairs as JSON, INI
 * or YAML. A wizard of another format is logged and skipped, and the remaining wizards are still
 * written.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;
using JALTENIA.UpdateClient.Service.Persistency;
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Utilities;

/// <summary>
/// Writes the branch's wizard files into the installation folder: each entry's key with the stored value of its
/// persistency id, else its default.
/// </summary>
internal static class ConfigGenerator
{
    private static readonly JsonSerializerOptions s_jsonOptions = new() { WriteIndented = true };

    public static async Task GenerateConfigurationFilesAsync(ILogger logger, IPersistencyDb db, BranchRow branch, DirectoryReference installationDirectory,
        Dictionary<string, string> persistency)
    {
        foreach (var wizard in await db.GetWizardsAsync(branch.Id))
        {
            // For example, an entry with persistence id "p1" and default "80" yields "8080" when
            // the map holds p1 = "8080", and "80" otherwise.
            var entries = (await db.GetWizardEntriesAsync(wizard.Id))
                .OrderBy(entry => entry.Order)
                .Select(entry => (entry.Key, Value: persistency.TryGetValue(entry.PersistenceId, out var value) ? value : entry.DefaultValue))
                .ToList();

            // Every value stays a string: JSON gets string nodes, INI writes it bare, and YAML
            // writes it JSON-quoted, so Port with 8080 becomes Port: "8080".
            string? content = wizard.Format switch
            {
                EBranchWizardFileFormat.Json => new JsonObject(entries.Select(entry => KeyValuePair.Create(entry.Key, (JsonNode?)entry.Value))).ToJsonString(s_jsonOptions),
                EBranchWizardFileFormat.Ini => string.Concat(entries.Select(entry => $"{entry.Key}={entry.Value}\n")),
                EBranchWizardFileFormat.Yaml => string.Concat(entries.Select(entry => $"{entry.Key}: {JsonSerializer.Serialize(entry.Value)}\n")),
                _ => null,
            };

            if (content == null)
            {
                logger.LogWarning("Wizard file {FileName} has unsupported format {Format}", wizard.FileName, wizard.Format);
                continue;
            }

            var file = FileReference.Combine(installationDirectory, wizard.FileName);
            // The file name may contain subfolders, so its parent folders are created first; an
            // existing file is overwritten.
            DirectoryReference.CreateDirectory(file.Directory);
            await FileReference.WriteAllTextAsync(file, content);
            logger.LogInformation("Generated configuration file {File}", file);
        }
    }
}
