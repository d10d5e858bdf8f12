// Stand-in for the outside library Klukule.IO (no registry serves it): only the members this product calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;

namespace Klukule.IO;

/// <summary>
/// Configuration from the values of a registry key (Windows only): each value becomes "section:ValueName". A missing key
/// gives no data.
/// </summary>
public sealed class RegistryConfigurationSource : IConfigurationSource
{
    private readonly RegistryKey _hive;
    private readonly string _keyPath;
    private readonly string _section;

    public RegistryConfigurationSource(RegistryKey hive, string keyPath, string section)
    {
        _hive = hive;
        _keyPath = keyPath;
        _section = section;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(this);

    private sealed class Provider : ConfigurationProvider
    {
        private readonly RegistryConfigurationSource _source;

        public Provider(RegistryConfigurationSource source)
        {
            _source = source;
        }

        public override void Load()
        {
            Data.Clear();
            using var key = _source._hive.OpenSubKey(_source._keyPath);
            if (key == null)
                return;
            foreach (var name in key.GetValueNames())
            {
                // The unnamed default value has no setting name.
                if (name.Length > 0)
                    Data[$"{_source._section}:{name}"] = key.GetValue(name)?.ToString();
            }
        }
    }
}
