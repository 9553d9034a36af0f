using Microsoft.Extensions.Configuration;

namespace Confio.Internal;

/// <summary>The configuration data of a ConfigurationFile, loaded again whenever the file saves.</summary>
internal sealed class ConfigurationFileSource(ConfigurationFile file) : IConfigurationSource
{
    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(file);

    private sealed class Provider : ConfigurationProvider, IDisposable
    {
        private readonly ConfigurationFile _file;

        internal Provider(ConfigurationFile file)
        {
            _file = file;
            _file.Changed += Reload;
        }

        public override void Load() => Data = new Dictionary<string, string?>(_file.Data, StringComparer.OrdinalIgnoreCase);

        private void Reload()
        {
            Load();
            OnReload();
        }

        // ConfigurationManager disposes a provider that it replaces, so it stops following the file.
        public void Dispose() => _file.Changed -= Reload;
    }
}
