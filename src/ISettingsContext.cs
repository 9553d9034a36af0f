namespace Confio;

/// <summary>The sections of an application's settings and the metadata that binds their types.</summary>
/// <remarks>Normally generated; it can be written by hand.</remarks>
public interface ISettingsContext
{
    /// <summary>The sections this context declares.</summary>
    IEnumerable<SettingsDeclaration> Declarations { get; }

    /// <summary>Metadata for an object, collection or dictionary type that the sections reach; null for a type this context does not describe.</summary>
    SettingsTypeInfo? GetTypeInfo(Type type);
}
