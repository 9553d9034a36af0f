/*
 * Converts settings in both directions through the type metadata that SettingsDefinition gathers
 * from the contexts. Read walks a configuration section recursively: scalars are parsed from their
 * string, a type with a KeyType becomes a dictionary, a type with only an ElementType becomes an
 * array or list, and any other type is an object whose members bind by JsonName or member name,
 * some through a constructor. ToNode walks the same shapes the other way into TomlTable, TomlArray
 * and scalar nodes. Any non-scalar type that no context describes throws
 * InvalidOperationException.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Tomlyn.Model;

namespace Confio.Internal;

/// <summary>
/// Binds settings both ways through the contexts' metadata: a configuration section to an object
/// for options, and an object to a TOML table for saving.
/// </summary>
internal static class SettingsBinder
{
    /// <summary>
    /// Fills the existing options object, so its initial values survive wherever the section holds
    /// no key. The target's runtime type, not a declared type, selects the metadata.
    /// </summary>
    internal static void Bind(IConfigurationSection section, object target, SettingsDefinition definition) =>
        Read(section, target.GetType(), target, definition);

    /// <summary>
    /// The cast expects the section type to be described as an object or dictionary, both of which
    /// produce a TomlTable.
    /// </summary>
    internal static TomlTable Write(object settings, Type type, SettingsDefinition definition) =>
        (TomlTable)ToNode(settings, type, definition)!;

    private static object? Read(IConfigurationSection section, Type type, object? current, SettingsDefinition definition)
    {
        // Unwraps Nullable<T>, so an int? member is parsed and written as an int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        var children = section.GetChildren().ToList();
        // A key that the file does not hold keeps the value that the object already has.
        if (section.Value is null && children.Count == 0) return current;
        // A scalar key that has only children keeps the current value. For example, Port "8080"
        // goes through the int converter and becomes 8080.
        if (IsScalar(type)) return section.Value is null ? current : Parse(section.Value, type);

        var info = Describe(type, definition);
        // A KeyType marks a dictionary, and ElementType then gives its value type. For example,
        // Weights.a = 2 arrives as Weights:a "2" and becomes dictionary["a"] = 2.
        if (info.KeyType is not null)
        {
            var dictionary = (IDictionary)Create(info, type);
            // The dictionary is always new and current is ignored, so entries already on the
            // object are replaced rather than merged.
            foreach (var child in children) dictionary[Parse(child.Key, info.KeyType)] = Read(child, info.ElementType!, null, definition);
            return dictionary;
        }

        if (info.ElementType is not null)
        {
            // Configuration already orders the children by their numeric index.
            var items = children.Select(child => Read(child, info.ElementType, null, definition)).ToArray();
            // Arrays need no CreateDefault. Array.Copy unboxes each object item into the typed
            // array, so Ports:0 "80" and Ports:1 "443" become int[] { 80, 443 }.
            if (type.IsArray)
            {
                var array = Array.CreateInstance(info.ElementType, items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }

            // Other collections need CreateDefault and must implement IList.
            var collection = (IList)Create(info, type);
            foreach (var item in items) collection.Add(item);
            return collection;
        }

        // Each member finds its property by name on the declaring type and its child section by
        // JsonName when one is set. For example, DisplayName reads display_name.
        var members = info.Members
            .Select(member => (Member: member, Property: member.DeclaringType.GetProperty(member.MemberName)!, Section: section.GetSection(member.JsonName ?? member.MemberName)))
            .ToList();
        var parameters = members.Where(item => item.Member.IsConstructorParameter)
            .ToDictionary(item => item.Member.MemberName, StringComparer.OrdinalIgnoreCase);
        object instance;
        // Without constructor parameters, the current object is filled in place, and CreateDefault
        // runs only when there is no current object.
        if (parameters.Count == 0) instance = current ?? Create(info, type);
        else
        {
            // The constructor is the public one whose parameters are exactly these members; a key
            // the file does not hold takes the current object's value.
            var constructor = type.GetConstructors().Single(candidate => candidate.GetParameters().Length == parameters.Count &&
                candidate.GetParameters().All(parameter => parameters.ContainsKey(parameter.Name!)));
            // For a record such as Endpoint, a file that holds only Port keeps Host from the
            // current object.
            instance = constructor.Invoke(constructor.GetParameters().Select(parameter =>
            {
                var item = parameters[parameter.Name!];
                return Read(item.Section, parameter.ParameterType, current is null ? null : item.Property.GetValue(current), definition);
            }).ToArray());
        }

        foreach (var (member, property, child) in members.Where(item => !item.Member.IsConstructorParameter))
        {
            var value = Read(child, property.PropertyType, property.GetValue(instance), definition);
            // Read-only properties are still read, so an object they return can be filled in
            // place, but they are never assigned.
            if (property.CanWrite) property.SetValue(instance, value);
        }

        return instance;
    }

    private static object? ToNode(object? value, Type type, SettingsDefinition definition)
    {
        // TOML has no null, so a null value is left out of the file.
        if (value is null) return null;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (IsScalar(type))
        {
            // An int 8080 becomes long 8080, and float and decimal become double. Enums, TimeSpan,
            // Guid and Uri are not primitive and go through Format. For example, DayOfWeek.Monday
            // becomes "Monday".
            return value switch
            {
                string or bool => value,
                float or double or decimal => Convert.ToDouble(value, CultureInfo.InvariantCulture),
                char => Format(value),
                _ when type.IsPrimitive => Convert.ToInt64(value, CultureInfo.InvariantCulture),
                _ => Format(value),
            };
        }

        var info = Describe(type, definition);
        if (info.KeyType is not null)
        {
            var table = new TomlTable();
            // Keys become invariant strings, and entries whose value is null are left out.
            foreach (DictionaryEntry entry in (IDictionary)value) Add(table, Format(entry.Key), ToNode(entry.Value, info.ElementType!, definition));
            return table;
        }

        if (info.ElementType is not null)
        {
            var array = new TomlArray();
            foreach (var item in (IEnumerable)value)
            {
                // Null items are dropped, so a saved list loses them.
                if (ToNode(item, info.ElementType, definition) is { } node) array.Add(node);
            }

            return array;
        }

        var result = new TomlTable();
        foreach (var member in info.Members)
        {
            var property = member.DeclaringType.GetProperty(member.MemberName)!;
            Add(result, member.JsonName ?? member.MemberName, ToNode(property.GetValue(value), property.PropertyType, definition));
        }

        return result;
    }

    private static void Add(TomlTable table, string key, object? node)
    {
        if (node is not null) table[key] = node;
    }

    private static bool IsScalar(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) ||
        type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(Uri);

    /// <summary>Dates are read with their kind and written round-trip, so a saved DateTime reads back unchanged.</summary>
    private static object Parse(string text, Type type) => type == typeof(DateTime)
        ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
        : TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text)!;

    /// <summary>
    /// Uses the "O" round-trip format for DateTime and DateTimeOffset, which Parse reads back with
    /// RoundtripKind.
    /// </summary>
    private static string Format(object value) => value is DateTime or DateTimeOffset
        ? ((IFormattable)value).ToString("O", CultureInfo.InvariantCulture)
        : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value)!;

    private static SettingsTypeInfo Describe(Type type, SettingsDefinition definition) =>
        definition.GetTypeInfo(type) ?? throw new InvalidOperationException($"No settings context describes the type '{type}'.");

    private static object Create(SettingsTypeInfo info, Type type) =>
        info.CreateDefault?.Invoke() ?? throw new InvalidOperationException($"The settings metadata of '{type}' has no CreateDefault.");
}
