using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

/// <summary>
/// Opens the client's database file (<see cref="ClientApp.DatabaseFile"/>) for each caller, brought up to date.
/// </summary>
internal class PersistencyDbProvider : IPersistencyDbProvider
{
    public async Task<IPersistencyDb> GetAsync(CancellationToken cancellationToken = default)
    {
        return await PersistencyDb.CreateFromDefaultFileAsync(cancellationToken);
    }

    public KHash GetServerId(Uri serverUri) => PersistencyDb.GetServerHash(serverUri);
}
