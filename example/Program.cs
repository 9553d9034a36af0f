using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

// Usage: Example <settings.toml> [token]
if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: Example <settings.toml> [token]");
    return 1;
}

using var provider = new ServiceCollection().BuildServiceProviderWithConfigurationFile(new ExampleContext(), "Confio.Example", args[0]);
var server = provider.GetRequiredService<IOptions<ServerSettings>>().Value;
Console.WriteLine($"Server: {server.Host}:{server.Port} ({string.Join(", ", server.Tags)})");

if (args.Length > 1)
{
    // Credentials is a protected section: it is saved encrypted with the user's default protection.
    provider.GetRequiredService<ConfigurationFile>().Save(new Credentials { Token = args[1] });
    // Read back from the file: a new start decrypts the section with the same user key.
    using var reread = new ServiceCollection().BuildServiceProviderWithConfigurationFile(new ExampleContext(), "Confio.Example", args[0]);
    Console.WriteLine($"Credentials: {reread.GetRequiredService<IOptions<Credentials>>().Value.Token}");
}

return 0;

public sealed class ServerSettings
{
    public string Host { get; set; } = "localhost";
    public int Port { get; set; }
    public List<string> Tags { get; set; } = [];
}

public sealed class Credentials
{
    public string Token { get; set; } = "";
}

/// <summary>The settings context, written by hand: the sections, and the metadata of each type they reach.</summary>
public sealed class ExampleContext : ISettingsContext
{
    public IEnumerable<SettingsDeclaration> Declarations { get; } =
    [
        new SettingsDeclaration<ServerSettings>("Server"),
        new SettingsDeclaration<Credentials>("Credentials", isProtected: true),
    ];

    public SettingsTypeInfo? GetTypeInfo(Type type) =>
        type == typeof(ServerSettings) ? new(() => new ServerSettings(), null, null,
            new(typeof(ServerSettings), nameof(ServerSettings.Host)), new(typeof(ServerSettings), nameof(ServerSettings.Port)),
            new(typeof(ServerSettings), nameof(ServerSettings.Tags), "tags"))
        : type == typeof(Credentials) ? new(() => new Credentials(), null, null, new SettingsMemberInfo(typeof(Credentials), nameof(Credentials.Token)))
        : type == typeof(List<string>) ? new(() => new List<string>(), typeof(string))
        : null;
}
