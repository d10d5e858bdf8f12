/*
 * Immutable key/value record whose extra constructors set Id to -1, and also empty strings when
 * called without arguments.
 */
namespace JALTENIA.UpdateClient.Service.Persistency
{
	public record PersistencyRow(int Id,
		string Key,
		string Value
	)
	{
		public PersistencyRow() : this(-1, "", "")
		{
		}
		public PersistencyRow(string key, string value) : this(-1, key, value)
		{
		}
	}
}
