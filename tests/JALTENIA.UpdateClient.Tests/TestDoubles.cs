using JALTENIA.UpdateClient.Service;
using JALTENIA.UpdateClient.Service.Persistency;
using Klukule.IO;
using Microsoft.Extensions.Options;

namespace JALTENIA.UpdateClient.Tests;

/// <summary>
/// The service's database in a file of the test's own.
/// </summary>
internal sealed class FileDbProvider(string file) : IPersistencyDbProvider
{
    public async Task<IPersistencyDb> GetAsync(CancellationToken cancellationToken = default) => await PersistencyDb.CreateFromFileAsync(new FileReference(file), cancellationToken);

    public KHash GetServerId(Uri serverUri) => PersistencyDb.GetServerHash(serverUri);
}

/// <summary>
/// Settings that change when the test says so, telling the listeners as the configuration reload does.
/// </summary>
internal sealed class SettingsMonitor(ClientSettings settings) : IOptionsMonitor<ClientSettings>
{
    private readonly List<Action<ClientSettings, string?>> _listeners = [];

    public ClientSettings CurrentValue => settings;

    public ClientSettings Get(string? name) => settings;

    public IDisposable? OnChange(Action<ClientSettings, string?> listener)
    {
        _listeners.Add(listener);
        return null;
    }

    public void Change(Action<ClientSettings> change)
    {
        change(settings);
        _listeners.ForEach(listener => listener(settings, Options.DefaultName));
    }
}
