namespace Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Ordered, grouped reference from an owner tag to a target tag, with an
/// optional trait key.
/// </summary>
public sealed record ViewerTagReference(
    Guid OwnerTagId,
    Guid TargetTagId,
    ViewerTagReferenceKind Kind,
    string Group,
    int GroupOrder,
    int Order,
    Guid TraitKeyId = default);
