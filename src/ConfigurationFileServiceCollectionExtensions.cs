using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Confio.Internal;

namespace Confio;

/// <summary>Registers a configuration file with a host that owns its configuration.</summary>
public static class ConfigurationFileServiceCollectionExtensions
{
    /// <summary>
    /// Loads the file, adds it to the host's configuration and registers its options; the host's
    /// container then owns the file. A failure disposes the file, never the host's configuration.
    /// </summary>
    public static IServiceCollection AddConfigurationFile(this IServiceCollection services, ConfigurationManager configuration,
        ISettingsContext context, string applicationId, string? path = null, byte[]? encryptionKey = null,
        IConfigurationProtector? protector = null)
    {
        EnsureAvailable(services);
        ArgumentNullException.ThrowIfNull(configuration);
        var file = new ConfigurationFile(new[] { context ?? throw new ArgumentNullException(nameof(context)) }, applicationId, path, encryptionKey, protector);
        try
        {
            file.EnableConfiguration();
            new ConfigurationStartup(file, true, configuration).Register(services, host: true);
            return services;
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    internal static void EnsureAvailable(IServiceCollection services)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (services.IsReadOnly) throw new InvalidOperationException("The service collection is read-only; register the configuration file before the provider is built.");
    }

    internal static IServiceCollection RegisterSettings(this IServiceCollection services, SettingsDefinition definition) =>
        services.AddSingleton(definition);
}
