/*
 * Reads and writes key/value settings, both global and per installation, through the persistency
 * database. Each method opens its own handle from the provider and disposes it when the method
 * ends. The setters are upserts: they look the key up, then either update a copy of the found
 * record with the new value or insert a new one, both on the same handle.
 */
using JALTENIA.UpdateClient.Service.Persistency;

namespace JALTENIA.UpdateClient.Service.Configuration;

internal class ConfigurationService : IConfigurationService
{
    private IPersistencyDbProvider _DbProvider;
    
    public ConfigurationService(IPersistencyDbProvider provider)
    {
        _DbProvider = provider;
    }

    public async Task<Dictionary<string, string>> GetGlobalConfigurationAsync(CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var result = await db.GetPersistencyAsync();
        // ToDictionary throws if two rows share a key, so keys are expected to be unique.
        return result.ToDictionary(x => x.Key, x => x.Value);
    }

    public async Task<string?> GetGlobalConfigurationAsync(string key, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var result = await db.GetPersistencyAsync(key);
        return result?.Value;
    }

    public async Task SetGlobalConfigurationAsync(string key, string value, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var existing = await db.GetPersistencyAsync(key);
        if (existing is not null) {
            // The with expression copies the record with only Value replaced, keeping its Id and
            // Key for the update.
            await db.UpdatePersistencyAsync(existing with { Value = value });
            return;
        }
        
        // Reached only when no record has this key.
        await db.InsertPersistencyAsync(key, value);
    }

    public async Task<bool> DeleteGlobalConfigurationAsync(string key, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var existing = await db.GetPersistencyAsync(key);
        // Returns false without touching the database further; the controller turns this into 404.
        if (existing is null)
            return false;
        
        // Deletion goes by the Id of the found record, not by key.
        await db.DeletePersistencyAsync(existing.Id);
        return true;
    }

    public async Task SetInstallationConfigurationAsync(int installationId, string key, string value, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        // Same upsert as the global setter, but the record is looked up by the pair of
        // installation id and key.
        var existing = await db.GetInstallationPersistencyAsync(installationId, key);
        if (existing is not null)
        {
            await db.UpdateInstallationPersistencyAsync(existing with { Value = value });
            return;
        }
        
        await db.InsertInstallationPersistencyAsync(installationId, key, value);
    }

    public async Task<string?> GetInstallationConfigurationAsync(int installationId, string key, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var result = await db.GetInstallationPersistencyAsync(installationId, key);
        return result?.Value;
    }

    public async Task<Dictionary<string, string>> GetInstallationConfigurationAsync(int installationId, CancellationToken cancellationToken = default)
    {
        using var db = await _DbProvider.GetAsync(cancellationToken);
        var result = await db.GetInstallationPersistencyAsync(installationId);
        // Same duplicate rule as the global dictionary: a key repeated for one installation makes
        // ToDictionary throw.
        return result.ToDictionary(x => x.Key, x => x.Value);
    }
}
