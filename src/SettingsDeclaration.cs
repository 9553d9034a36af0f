using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Confio.Internal;

namespace Confio;

/// <summary>One section of the settings file: its name, its type, and whether it is kept encrypted.</summary>
public abstract class SettingsDeclaration
{
    private protected SettingsDeclaration(string name, Type type, bool isProtected)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Type = type; IsProtected = isProtected;
    }

    /// <summary>The section name, which is also the configuration key of the section.</summary>
    public string Name { get; }

    /// <summary>The options type bound from the section.</summary>
    public Type Type { get; }

    /// <summary>Whether the section is stored encrypted.</summary>
    public bool IsProtected { get; }

    internal abstract void RegisterOptions(IServiceCollection services);
}

/// <summary>A section bound to options of type <typeparamref name="T"/>.</summary>
public sealed class SettingsDeclaration<T>(string name, bool isProtected = false) : SettingsDeclaration(name, typeof(T), isProtected)
    where T : class
{
    internal override void RegisterOptions(IServiceCollection services) =>
        services.AddSingleton<IConfigureOptions<T>>(provider => new ConfigureNamedOptions<T>(Options.DefaultName, options =>
            SettingsBinder.Bind(provider.GetRequiredService<IConfiguration>().GetSection(Name), options, provider.GetRequiredService<SettingsDefinition>())));
}
