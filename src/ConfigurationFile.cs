using System.Collections;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Configuration;
using Tomlyn.Model;
using Confio.Formats;
using Confio.Internal;
using Confio.Protection;

namespace Confio;

/// <summary>
/// An application's TOML settings file: its declared sections, read as configuration with the
/// protected ones decrypted, and saved back with the protected ones encrypted.
/// </summary>
public sealed class ConfigurationFile : IDisposable
{
    private readonly string _path;
    private readonly TomlTable _document;
    private readonly IConfigurationProtector _protector;
    private readonly bool _ownsProtector;
    /// <summary>The decrypted table of each protected section; null until the file is enabled.</summary>
    private Dictionary<string, TomlTable>? _sections;

    /// <summary>
    /// Reads the file, by default settings.toml in the application's folder of the user's
    /// ApplicationData; a missing file is empty. Protected sections use the encryptionKey, else the
    /// protector, else the current user's default protection.
    /// </summary>
    public ConfigurationFile(IEnumerable<ISettingsContext> contexts, string applicationId, string? path = null,
        byte[]? encryptionKey = null, IConfigurationProtector? protector = null)
    {
        if (encryptionKey is not null && protector is not null)
            throw new ArgumentException("Supply either an encryptionKey or a protector, not both.", nameof(protector));
        Definition = new SettingsDefinition(contexts);
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), applicationId, "settings.toml");
        _document = File.Exists(_path) ? TomlNodes.Parse(File.ReadAllText(_path)) : new TomlTable();
        // Only a protector made here is disposed with the file; a caller's stays the caller's.
        _ownsProtector = protector is null;
        _protector = protector ?? (encryptionKey is not null ? new AesGcmProtector(encryptionKey) : new UserDataProtector(applicationId));
    }

    internal SettingsDefinition Definition { get; }

    /// <summary>The flat configuration data (Section:Key, array items Key:0); empty until the file is enabled.</summary>
    internal IReadOnlyDictionary<string, string?> Data { get; private set; } = new Dictionary<string, string?>();

    /// <summary>Raised when Data is rebuilt, so that the configuration source reloads.</summary>
    internal event Action? Changed;

    internal void EnableConfiguration()
    {
        var sections = new Dictionary<string, TomlTable>();
        foreach (var declaration in ProtectedSections())
            sections[declaration.Name] = Decode(_protector.Unprotect(Cipher(declaration), declaration.Name));
        Load(sections);
    }

    internal async Task EnableConfigurationAsync(CancellationToken cancellationToken)
    {
        var sections = new Dictionary<string, TomlTable>();
        foreach (var declaration in ProtectedSections())
            sections[declaration.Name] = Decode(await _protector.UnprotectAsync(Cipher(declaration), declaration.Name, cancellationToken).ConfigureAwait(false));
        Load(sections);
    }

    /// <summary>Writes the section that declares <typeparamref name="T"/>, encrypted when it is protected, and keeps the other sections.</summary>
    public void Save<T>(T settings) where T : class
    {
        var (declaration, table) = Prepare(settings);
        var node = declaration.IsProtected ? Convert.ToBase64String(_protector.Protect(Encode(table), declaration.Name)) : (object)table;
        using (var stream = FileStore.Acquire(_path)) stream.Write(Replace(stream, declaration, node));
        Saved(declaration, table);
    }

    /// <summary>Writes the section that declares <typeparamref name="T"/> with the protector's asynchronous members.</summary>
    public async Task SaveAsync<T>(T settings, CancellationToken cancellationToken = default) where T : class
    {
        var (declaration, table) = Prepare(settings);
        var node = declaration.IsProtected
            ? Convert.ToBase64String(await _protector.ProtectAsync(Encode(table), declaration.Name, cancellationToken).ConfigureAwait(false))
            : (object)table;
        await using (var stream = await FileStore.AcquireAsync(_path, cancellationToken).ConfigureAwait(false))
            await stream.WriteAsync(Replace(stream, declaration, node), cancellationToken).ConfigureAwait(false);
        Saved(declaration, table);
    }

    public void Dispose()
    {
        if (_ownsProtector) ((IDisposable)_protector).Dispose();
    }

    private IEnumerable<SettingsDeclaration> ProtectedSections() =>
        Definition.Declarations.Values.Where(declaration => declaration.IsProtected && _document.ContainsKey(declaration.Name));

    /// <summary>A protected section is one base64 string at the root of the document.</summary>
    private byte[] Cipher(SettingsDeclaration declaration) => _document[declaration.Name] is string text
        ? Convert.FromBase64String(text)
        : throw new InvalidDataException($"The protected section '{declaration.Name}' is not encrypted.");

    private static TomlTable Decode(byte[] plaintext) => TomlNodes.Parse(Encoding.UTF8.GetString(plaintext));

    private static byte[] Encode(TomlTable table) => Encoding.UTF8.GetBytes(TomlNodes.Encode(table));

    private (SettingsDeclaration Declaration, TomlTable Table) Prepare<T>(T settings) where T : class
    {
        ArgumentNullException.ThrowIfNull(settings);
        var declaration = Definition.Declarations.Values.FirstOrDefault(item => item.Type == typeof(T))
            ?? throw new InvalidOperationException($"No settings section declares the type '{typeof(T)}'.");
        return (declaration, SettingsBinder.Write(settings, typeof(T), Definition));
    }

    /// <summary>Puts the section into the document and empties the locked file for the encoded document.</summary>
    private byte[] Replace(FileStream stream, SettingsDeclaration declaration, object node)
    {
        _document[declaration.Name] = node;
        stream.SetLength(0);
        return Encode(_document);
    }

    private void Saved(SettingsDeclaration declaration, TomlTable table)
    {
        // A file that is not enabled yet has no configuration to update.
        if (_sections is null) return;
        if (declaration.IsProtected) _sections[declaration.Name] = table;
        Load(_sections);
    }

    private void Load(Dictionary<string, TomlTable> sections)
    {
        _sections = sections;
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in _document) Flatten(data, item.Key, sections.TryGetValue(item.Key, out var table) ? table : item.Value);
        Data = data;
        Changed?.Invoke();
    }

    private static void Flatten(Dictionary<string, string?> data, string key, object value)
    {
        if (value is TomlTable table)
        {
            foreach (var item in table) Flatten(data, ConfigurationPath.Combine(key, item.Key), item.Value);
        }
        else if (value is IEnumerable items and not string)
        {
            var index = 0;
            foreach (var item in items) Flatten(data, ConfigurationPath.Combine(key, (index++).ToString(CultureInfo.InvariantCulture)), item!);
        }
        else data[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
    }
}
