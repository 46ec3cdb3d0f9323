namespace XamlMcp.Avalonia.Compat;

/// <summary>
/// Resolution wrapper for an Avalonia member probed by reflection, so that a member missing on the
/// running Avalonia version surfaces as an error at call time instead of taking the host down.
/// </summary>
public interface ICompatMember
{
    /// <summary>Name of the probed member.</summary>
    string Name { get; }

    /// <summary>Whether the member was bound against the resolved assemblies.</summary>
    bool IsResolved { get; }

    /// <summary>Why resolution failed, when it did.</summary>
    string? FailureReason { get; }
}
