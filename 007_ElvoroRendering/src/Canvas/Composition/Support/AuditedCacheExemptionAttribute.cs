namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// Marks an instance field as intentionally unversioned — no version counter is
/// bumped when it changes — and records why.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class AuditedCacheExemptionAttribute(string reason) : Attribute
{
    /// <summary>
    /// Free-text justification recorded with the exempt field.
    /// </summary>
    public string Reason { get; } = reason;
}
