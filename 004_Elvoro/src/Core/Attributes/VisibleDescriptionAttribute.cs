namespace Elvoro.Core.Attributes;

/// <summary>
/// A plain-language description of a type, shown beside its <see cref="VisibleNameAttribute"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface,
    AllowMultiple = false, Inherited = false)]
public sealed class VisibleDescriptionAttribute : Attribute
{
    public VisibleDescriptionAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
