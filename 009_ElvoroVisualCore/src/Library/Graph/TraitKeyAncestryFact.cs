/*
 * Pairs a trait key with the folder identifiers listed as its ancestors.
 */
namespace Elvoro.VisualCore.Library.Graph;

public sealed record TraitKeyAncestryFact(
    Guid TraitKeyId,
    IReadOnlyList<Guid> AncestorFolderIds);
