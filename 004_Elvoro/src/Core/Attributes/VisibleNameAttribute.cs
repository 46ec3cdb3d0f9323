namespace Elvoro.Core.Attributes;

/// <summary>
/// The name a type is shown under to a person, in place of its code name.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface,
    AllowMultiple = false, Inherited = false)]
public sealed class VisibleNameAttribute : Attribute
{
    public VisibleNameAttribute(string name)
    {
        Name = name;
    }

    public string Name { get; }
}
