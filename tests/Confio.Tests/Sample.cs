/*
 * Provides test fixtures for the configuration file. AppSettings and its nested types cover
 * scalars, a nested object, a list, an array, a dictionary and a record built through its
 * constructor, while Unknown is a type that no context describes. SampleContext holds hand-written
 * metadata for these types, FileTests gives each instance a temporary folder that Dispose removes,
 * and TrackedSource records whether its provider was disposed.
 */
using Microsoft.Extensions.Configuration;

namespace Confio.Tests;

public sealed class AppSettings
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public string? DisplayName { get; set; }
    public Limits? Limits { get; set; }
    public List<string>? Hosts { get; set; }
    public int[]? Ports { get; set; }
    public Dictionary<string, int>? Weights { get; set; }
    public Endpoint? Primary { get; set; }
}

public sealed class Limits
{
    public TimeSpan Timeout { get; set; }
    public DayOfWeek Day { get; set; }
    public double Ratio { get; set; }
}

public sealed record Endpoint(string Host, int Port);

public sealed class Credentials
{
    public string Token { get; set; } = "";
}

/// <summary>A type that no context describes.</summary>
public sealed class Unknown
{
    public Uri? Address { get; set; }
}

/// <summary>A settings context written by hand, as the generator would write it.</summary>
public sealed class SampleContext(params SettingsDeclaration[] declarations) : ISettingsContext
{
    /// <summary>
    /// Endpoint has no CreateDefault because the binder builds it through its constructor. int[]
    /// has none because arrays are created with Array.CreateInstance. The dictionary entry passes
    /// the int element type before the string key type.
    /// </summary>
    private static readonly Dictionary<Type, SettingsTypeInfo> Types = new()
    {
        [typeof(AppSettings)] = new(() => new AppSettings(), null, null,
            new(typeof(AppSettings), nameof(AppSettings.Name)), new(typeof(AppSettings), nameof(AppSettings.Port)),
            new(typeof(AppSettings), nameof(AppSettings.DisplayName), "display_name"), new(typeof(AppSettings), nameof(AppSettings.Limits)),
            new(typeof(AppSettings), nameof(AppSettings.Hosts)), new(typeof(AppSettings), nameof(AppSettings.Ports)),
            new(typeof(AppSettings), nameof(AppSettings.Weights)), new(typeof(AppSettings), nameof(AppSettings.Primary))),
        [typeof(Limits)] = new(() => new Limits(), null, null,
            new(typeof(Limits), nameof(Limits.Timeout)), new(typeof(Limits), nameof(Limits.Day)), new(typeof(Limits), nameof(Limits.Ratio))),
        [typeof(Endpoint)] = new(null, null, null,
            new(typeof(Endpoint), nameof(Endpoint.Host), isConstructorParameter: true), new(typeof(Endpoint), nameof(Endpoint.Port), isConstructorParameter: true)),
        [typeof(List<string>)] = new(() => new List<string>(), typeof(string)),
        [typeof(int[])] = new(null, typeof(int)),
        [typeof(Dictionary<string, int>)] = new(() => new Dictionary<string, int>(), typeof(int), typeof(string)),
        [typeof(Credentials)] = new(() => new Credentials(), null, null, new SettingsMemberInfo(typeof(Credentials), nameof(Credentials.Token))),
    };

    /// <summary>
    /// Each access builds a new context that declares only the App section.
    /// </summary>
    public static SampleContext App => new(new SettingsDeclaration<AppSettings>("App"));

    /// <summary>
    /// Each access builds a new context whose Credentials section is protected, so saving it
    /// encrypts.
    /// </summary>
    public static SampleContext Secrets => new(new SettingsDeclaration<Credentials>("Credentials", isProtected: true));

    public IEnumerable<SettingsDeclaration> Declarations => declarations;

    /// <summary>
    /// Types it does not hold, such as Unknown, return null, so binding them throws.
    /// </summary>
    public SettingsTypeInfo? GetTypeInfo(Type type) => Types.GetValueOrDefault(type);
}

/// <summary>A folder of its own for each test, removed afterwards.</summary>
public abstract class FileTests : IDisposable
{
    /// <summary>
    /// The key is 32 bytes long, the length AesGcmProtector requires.
    /// </summary>
    protected static readonly byte[] Key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();

    /// <summary>
    /// Each instance creates its own temporary folder with the prefix confio-.
    /// </summary>
    protected string Folder { get; } = Directory.CreateTempSubdirectory("confio-").FullName;

    protected string Settings => Path.Combine(Folder, "settings.toml");

    /// <summary>
    /// Returns the path, so a test can pass it straight to a ConfigurationFile.
    /// </summary>
    protected string Write(string toml)
    {
        File.WriteAllText(Settings, toml);
        return Settings;
    }

    /// <summary>
    /// Deletes recursively, so files the tests write do not block the removal.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>A configuration source that records its disposal, and can fail it.</summary>
public sealed class TrackedSource(bool failDispose = false) : IConfigurationSource
{
    private readonly bool _failDispose = failDispose;

    public bool Disposed { get; private set; }

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Provider(this);

    private sealed class Provider(TrackedSource source) : ConfigurationProvider, IDisposable
    {
        public void Dispose()
        {
            // Disposed is set before any throw, so a test can see that disposal was attempted even
            // when it fails.
            source.Disposed = true;
            if (source._failDispose) throw new InvalidOperationException("dispose failed");
        }
    }
}
