/*
 * Builds a console application's root ServiceProvider around a Confio ConfigurationFile in one
 * call, either loading the file from settings contexts and an application id or using one the
 * caller already loaded. Every public overload checks its arguments and calls EnsureAvailable,
 * then hands off to Build or BuildAsync. Both follow one order: enable the file's configuration,
 * register the file, settings, options and IConfiguration, run the configure callback, wrap the
 * last IConfiguration registration, then build and verify the provider. A ConfigurationStartup
 * tracks that sequence and, if any step throws before Complete, disposes the partly built
 * provider, the ConfigurationManager and any file the overload created.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Confio.Internal;

namespace Confio;

/// <summary>Complete one-stage console startup.</summary>
public static class ConfigurationFileServiceProviderExtensions
{
    /// <summary>Loads the file, registers services, retains the single startup configuration, and builds the provider.</summary>
    public static ServiceProvider BuildServiceProviderWithConfigurationFile(
        this IServiceCollection services, ISettingsContext context, string applicationId,
        string? path = null, byte[]? encryptionKey = null, IConfigurationProtector? protector = null,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null) =>
        BuildServiceProviderWithConfigurationFile(services, new[] { context ?? throw new ArgumentNullException(nameof(context)) },
            applicationId, path, encryptionKey, protector, configuration, configure, options);

    /// <summary>Loads one application file, registers services, retains the single startup configuration, and builds the provider.</summary>
    public static ServiceProvider BuildServiceProviderWithConfigurationFile(
        this IServiceCollection services, IEnumerable<ISettingsContext> contexts, string applicationId,
        string? path = null, byte[]? encryptionKey = null, IConfigurationProtector? protector = null,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null)
    {
        // Runs before the ConfigurationFile is constructed, so a failing check leaves no loaded
        // file behind; the new file is passed with ownsFile true, so the provider, or the startup
        // on failure, disposes it.
        ConfigurationFileServiceCollectionExtensions.EnsureAvailable(services);
        return Build(services, new ConfigurationFile(contexts, applicationId, path, encryptionKey, protector), true, configuration, configure, options);
    }

    /// <summary>Registers services and config around an already loaded file. The file remains caller-owned.</summary>
    public static ServiceProvider BuildServiceProviderWithConfigurationFile(
        this IServiceCollection services, ConfigurationFile file,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        ConfigurationFileServiceCollectionExtensions.EnsureAvailable(services);
        // With ownsFile false the file is registered as an instance, which the container does not
        // dispose, and a failed startup leaves it open for the caller.
        return Build(services, file, false, configuration, configure, options);
    }

    /// <summary>Asynchronously loads the file and builds the provider.</summary>
    public static Task<ServiceProvider> BuildServiceProviderWithConfigurationFileAsync(
        this IServiceCollection services, ISettingsContext context, string applicationId,
        string? path = null, byte[]? encryptionKey = null, IConfigurationProtector? protector = null,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null, CancellationToken cancellationToken = default) =>
        BuildServiceProviderWithConfigurationFileAsync(services, new[] { context ?? throw new ArgumentNullException(nameof(context)) },
            applicationId, path, encryptionKey, protector, configuration, configure, options, cancellationToken);

    /// <summary>Asynchronously loads one application file and builds the provider.</summary>
    public static Task<ServiceProvider> BuildServiceProviderWithConfigurationFileAsync(
        this IServiceCollection services, IEnumerable<ISettingsContext> contexts, string applicationId,
        string? path = null, byte[]? encryptionKey = null, IConfigurationProtector? protector = null,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null, CancellationToken cancellationToken = default)
    {
        // As in the synchronous contexts overload, the file is created here and owned by the
        // startup, but loading happens inside BuildAsync so it can observe the token.
        ConfigurationFileServiceCollectionExtensions.EnsureAvailable(services);
        return BuildAsync(services, new ConfigurationFile(contexts, applicationId, path, encryptionKey, protector), true, configuration, configure, options, cancellationToken);
    }

    /// <summary>Asynchronously builds with an already loaded file, leaving it caller-owned.</summary>
    public static Task<ServiceProvider> BuildServiceProviderWithConfigurationFileAsync(
        this IServiceCollection services, ConfigurationFile file,
        ConfigurationManager? configuration = null, Action<IServiceCollection, ConfigurationManager>? configure = null,
        ServiceProviderOptions? options = null, CancellationToken cancellationToken = default)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));
        ConfigurationFileServiceCollectionExtensions.EnsureAvailable(services);
        return BuildAsync(services, file, false, configuration, configure, options, cancellationToken);
    }

    private static ServiceProvider Build(IServiceCollection services, ConfigurationFile file, bool ownsFile,
        ConfigurationManager? configuration, Action<IServiceCollection, ConfigurationManager>? configure, ServiceProviderOptions? options)
    {
        // When the using scope ends, Dispose does nothing if Complete ran; otherwise it disposes
        // any recorded root provider, then the manager, then the file if owned, so a
        // caller-supplied ConfigurationManager is also disposed on failure.
        using var startup = new ConfigurationStartup(file, ownsFile, configuration ?? new ConfigurationManager());
        // Runs before Register, which reads file.Definition and adds the file as a source of the
        // manager.
        file.EnableConfiguration();
        startup.Register(services, host: false);
        // The callback sees the default registrations and a manager already holding the file
        // source; it runs before CaptureRoot so a replaced or non-factory IConfiguration
        // registration is rejected there.
        configure?.Invoke(services, startup.Configuration);
        startup.CaptureRoot(services);
        // Complete then resolves IConfiguration, which runs the wrapping factory from CaptureRoot
        // and checks that the resolved instance is the startup manager.
        var provider = services.BuildServiceProvider(options ?? new ServiceProviderOptions());
        startup.Complete(provider);
        return provider;
    }

    private static async Task<ServiceProvider> BuildAsync(IServiceCollection services, ConfigurationFile file, bool ownsFile,
        ConfigurationManager? configuration, Action<IServiceCollection, ConfigurationManager>? configure, ServiceProviderOptions? options,
        CancellationToken cancellationToken)
    {
        // The finally block always awaits DisposeAsync, which returns at once after a successful
        // Complete and otherwise releases the provider, manager and owned file.
        var startup = new ConfigurationStartup(file, ownsFile, configuration ?? new ConfigurationManager());
        try
        {
            await file.EnableConfigurationAsync(cancellationToken).ConfigureAwait(false);
            startup.Register(services, host: false);
            configure?.Invoke(services, startup.Configuration);
            startup.CaptureRoot(services);
            // Checked before the provider is built because the later steps take no token; a
            // cancellation here still reaches the finally block, which disposes everything created
            // so far.
            cancellationToken.ThrowIfCancellationRequested();
            var provider = services.BuildServiceProvider(options ?? new ServiceProviderOptions());
            startup.Complete(provider);
            return provider;
        }
        finally { await startup.DisposeAsync(); }
    }
}
