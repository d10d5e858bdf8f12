/*
 * Immutable key/value record tied to an installation id; both extra constructors put -1 in Id.
 */
namespace JALTENIA.UpdateClient.Service.Persistency
{
	public record InstallationPersistencyRow(int Id,
		int InstallationId,
		string Key,
		string Value
	)
	{
		public InstallationPersistencyRow() : this(-1, -1, "", "")
		{
		}
		public InstallationPersistencyRow(int installationId, string key, string value) : this(-1, installationId, key, value)
		{
		}
	}
}
