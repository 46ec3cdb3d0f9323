using System.Reflection;

namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// Member resolution by reflection that fails with a readable message naming the
/// missing member.
/// </summary>
internal static class CompatReflection {
    /// <summary>Required public property, named in the failure for diagnostics.</summary>
    public static PropertyInfo RequireProperty(Type type, string name) =>
        type.GetProperty(name)
            ?? throw new MissingMemberException($"{type.Name}.{name} not found.");
}
