using System;
using System.Collections.Generic;

namespace Confio;

/// <summary>Property metadata for a source-generated fixed binder.</summary>
public sealed class SettingsMemberInfo
{
    /// <summary>Creates property metadata for a settings type.</summary>
    public SettingsMemberInfo(Type declaringType, string memberName, string? jsonName = null,
        bool isInitOnly = false, bool isConstructorParameter = false)
    {
        // JsonName may be null; the two names here are required.
        DeclaringType = declaringType ?? throw new ArgumentNullException(nameof(declaringType));
        MemberName = memberName ?? throw new ArgumentNullException(nameof(memberName));
        JsonName = jsonName; IsInitOnly = isInitOnly; IsConstructorParameter = isConstructorParameter;
    }
    internal Type DeclaringType { get; }
    internal string MemberName { get; }
    internal string? JsonName { get; }
    internal bool IsInitOnly { get; }
    internal bool IsConstructorParameter { get; }
}

/// <summary>Generated trim metadata for one settings object and its direct members.</summary>
public sealed class SettingsTypeInfo
{
    /// <summary>Creates metadata, including an optional default factory and the object's direct members.</summary>
    public SettingsTypeInfo(Func<object>? createDefault = null, Type? elementType = null, Type? keyType = null,
        params SettingsMemberInfo[] members)
    {
        // Element and key types are null when the object is not a collection or dictionary.
        CreateDefault = createDefault; ElementType = elementType; KeyType = keyType;
        Members = members ?? throw new ArgumentNullException(nameof(members));
    }
    internal Func<object>? CreateDefault { get; }
    internal Type? ElementType { get; }
    internal Type? KeyType { get; }
    internal IReadOnlyList<SettingsMemberInfo> Members { get; }
}
