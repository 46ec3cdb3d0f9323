/*
 * One keyed link from a source tag to a target tag.
 */
namespace Elvoro.VisualCore.Library.Graph;

public sealed record TraitLinkEdgeFact(
    Guid SourceTagId,
    Guid TargetTagId,
    Guid TraitKeyId,
    string TraitKeyName,
    bool IsDangling);
