namespace Elvoro.Core.Support.Contracts.Commands.Attributes;

/// <summary>
/// The kind of authoring a command performs.
/// </summary>
public enum AuthoringOperationKind
{
    Add,
}

/// <summary>
/// Marks a command with the kind of authoring operation it performs.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class AuthoringOperationAttribute : Attribute
{
    public AuthoringOperationAttribute(AuthoringOperationKind kind)
    {
        Kind = kind;
    }

    public AuthoringOperationKind Kind { get; }
}
