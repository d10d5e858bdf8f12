/*
 * One migration step, applied to an already open SQLite connection.
 */
using Microsoft.Data.Sqlite;

namespace JALTENIA.UpdateClient.Service.Persistency;

internal interface IMigration
{
  public Task ApplyAsync(SqliteConnection connection, CancellationToken cancellationToken);
}
