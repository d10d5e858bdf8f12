/*
 * Opens IPersistencyDb instances and maps server Uris to KHash ids.
 */
using Klukule.IO;

namespace JALTENIA.UpdateClient.Service.Persistency;

public interface IPersistencyDbProvider
{
    Task<IPersistencyDb> GetAsync(CancellationToken cancellationToken = default);
    KHash GetServerId(Uri serverUri);
}
