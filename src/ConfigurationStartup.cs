/*
 * Carries one startup's ConfigurationFile, ConfigurationManager and root provider through
 * registration, provider build and verification, and cleans them up unless the build completed.
 * Register adds the services and the file as a configuration source. CaptureRoot wraps the final
 * IConfiguration registration so resolving it records the root and checks the file registration,
 * and Complete confirms the resolved IConfiguration is the manager. Unless Complete has run,
 * disposal releases the root provider, the manager and an owned file, logging cleanup errors by
 * exception type name instead of throwing them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Confio.Internal;

namespace Confio;

internal sealed class ConfigurationStartup : IDisposable, IAsyncDisposable
{
    private readonly ConfigurationFile file;
    private readonly bool ownsFile;
    private IServiceProvider? _root;
    private bool _completed;

    public ConfigurationStartup(ConfigurationFile file, bool ownsFile, ConfigurationManager configuration)
    {
        this.file = file;
        this.ownsFile = ownsFile;
        Configuration = configuration;
    }

    internal ConfigurationManager Configuration { get; }

    internal void Register(IServiceCollection services, bool host)
    {
        ConfigurationFileServiceCollectionExtensions.EnsureAvailable(services);
        // With host false the startup must supply IConfiguration itself, so an existing non-keyed
        // registration is an error rather than a second, conflicting one.
        if (!host && services.Any(descriptor => !descriptor.IsKeyedService && descriptor.ServiceType == typeof(IConfiguration)))
            throw new InvalidOperationException("IConfiguration is already registered. Pass a ConfigurationManager to the startup entry point or compose sources in its configure callback.");
        // An owned file is registered through a factory so the container disposes it with the
        // provider; a caller-owned file is registered as an instance, which the container leaves
        // alone.
        if (ownsFile) services.AddSingleton(_ => file); else services.AddSingleton(file);
        services.RegisterSettings(file.Definition);
        services.AddOptions();
        foreach (var declaration in file.Definition.Declarations.Values) declaration.RegisterOptions(services);
        ((IConfigurationBuilder)Configuration).Add(new ConfigurationFileSource(file));
        if (!host) services.AddSingleton<IConfiguration>(_ => Configuration);
    }

    internal void CaptureRoot(IServiceCollection services)
    {
        // Last, because the container resolves the last non-keyed registration of a service type.
        var descriptor = services.Last(item => !item.IsKeyedService && item.ServiceType == typeof(IConfiguration));
        var factory = descriptor.ImplementationFactory;
        if (factory is null || descriptor.Lifetime != ServiceLifetime.Singleton)
            throw new InvalidOperationException("The startup IConfiguration factory must be retained. Compose sources through ConfigurationManager instead of replacing IConfiguration.");
        services[services.IndexOf(descriptor)] = ServiceDescriptor.Singleton<IConfiguration>(provider =>
        {
            // Records the provider as soon as IConfiguration is first resolved, so disposal after
            // a failed Complete can reach it.
            _root = provider;
            if (!ReferenceEquals(provider.GetRequiredService<ConfigurationFile>(), file))
                throw new InvalidOperationException("The startup configuration file registration cannot be replaced.");
            return (IConfiguration)factory(provider);
        });
    }

    internal void Complete(IServiceProvider root)
    {
        _root = root;
        if (!ReferenceEquals(root.GetRequiredService<IConfiguration>(), Configuration))
            throw new InvalidOperationException("The startup IConfiguration must use the supplied ConfigurationManager.");
        _completed = true;
    }

    public void Dispose()
    {
        // After a successful Complete the caller holds the provider, so nothing is released here.
        if (_completed) return;
        DisposeAfterFailure(_root as IDisposable);
        DisposeLocalResources();
    }
    public async ValueTask DisposeAsync()
    {
        if (_completed) return;
        try
        {
            if (_root is IAsyncDisposable asyncRoot) await asyncRoot.DisposeAsync().ConfigureAwait(false);
            else if (_root is IDisposable syncRoot) syncRoot.Dispose();
        }
        catch (Exception exception) { ConfigurationDiagnostics.Log.CleanupFailed(exception.GetType().Name); }
        DisposeLocalResources();
    }

    private void DisposeLocalResources()
    {
        DisposeAfterFailure(Configuration);
        if (ownsFile) file.Dispose();
    }

    private static void DisposeAfterFailure(IDisposable? resource)
    {
        try { resource?.Dispose(); }
        catch (Exception exception) { ConfigurationDiagnostics.Log.CleanupFailed(exception.GetType().Name); }
    }
}
