/*
 * Immutable record for one ordered wizard field, holding its key, default value, display name,
 * field type and persistence id, linked to a wizard by id.
 */
using JALTENIA.UpdateClient.Service.Http.Clients.DTOs.GUS;

namespace JALTENIA.UpdateClient.Service.Persistency
{
	public record WizardFileEntryRow(int Id,
		int WizardId,
		Guid EntryId,
		int Order,
		string Key,
		string DefaultValue,
		string DisplayName,
		EBranchWizardFieldType Type,
		string PersistenceId
	)
	{
		/// <summary>
		/// Parameterless form uses Guid.Empty, -1 for the ids and order, empty strings and
		/// EBranchWizardFieldType.Unknown.
		/// </summary>
		public WizardFileEntryRow() : this(-1, -1, Guid.Empty, -1, "", "", "", EBranchWizardFieldType.Unknown, "")
		{
		}
		public WizardFileEntryRow(int wizardId, Guid entryId, int order, string key, string defaultValue, string displayName, EBranchWizardFieldType type, string persistenceId) : this(-1, wizardId, entryId, order, key, defaultValue, displayName, type, persistenceId)
		{
		}
	}
}
