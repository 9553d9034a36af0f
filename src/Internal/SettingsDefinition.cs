namespace Confio.Internal;

/// <summary>The sections of all contexts of one file, and the type metadata that they share.</summary>
internal sealed class SettingsDefinition
{
    private readonly ISettingsContext[] _contexts;

    internal SettingsDefinition(IEnumerable<ISettingsContext> contexts)
    {
        _contexts = contexts?.ToArray() ?? throw new ArgumentNullException(nameof(contexts));
        // Section names are configuration keys, so two declarations differing only in case collide.
        var declarations = new Dictionary<string, SettingsDeclaration>(StringComparer.OrdinalIgnoreCase);
        foreach (var declaration in _contexts.SelectMany(context => context.Declarations))
        {
            if (!declarations.TryAdd(declaration.Name, declaration))
                throw new InvalidOperationException($"The settings section '{declaration.Name}' is declared more than once.");
        }

        Declarations = declarations;
    }

    internal IReadOnlyDictionary<string, SettingsDeclaration> Declarations { get; }

    /// <summary>Asks each context in turn; the first that describes the type wins.</summary>
    internal SettingsTypeInfo? GetTypeInfo(Type type) =>
        _contexts.Select(context => context.GetTypeInfo(type)).FirstOrDefault(info => info is not null);
}
