/*
 * Answers lookups over a fixed set of trait link edges, grouped by trait key, by ancestor folder,
 * and by source and target tag. The groupings arrive prebuilt through the internal constructor, so
 * each lookup is a single frozen-dictionary probe. An identifier with no group yields an empty
 * list rather than null, and the derived helpers below all build on OutgoingEdges and
 * IncomingEdges.
 */
using System.Collections.Frozen;

namespace Elvoro.VisualCore.Library.Graph;

public sealed class TraitLinkIndex
{
    private readonly FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> _edgesByFolderId;
    private readonly FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> _edgesByTraitKeyId;
    private readonly FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> _incomingEdgesByTagId;
    private readonly FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> _outgoingEdgesByTagId;

    internal TraitLinkIndex(
        IReadOnlyList<TraitLinkEdgeFact> allEdges,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> edgesByTraitKeyId,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> edgesByFolderId,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> outgoingEdgesByTagId,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> incomingEdgesByTagId)
    {
        AllEdges = allEdges;
        _edgesByTraitKeyId = edgesByTraitKeyId;
        _edgesByFolderId = edgesByFolderId;
        _outgoingEdgesByTagId = outgoingEdgesByTagId;
        _incomingEdgesByTagId = incomingEdgesByTagId;
    }

    /// <summary>
    /// Shared instance with no edges, for which every lookup returns an empty list.
    /// </summary>
    public static TraitLinkIndex Empty { get; } = new(
        [],
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>>.Empty,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>>.Empty,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>>.Empty,
        FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>>.Empty);

    public IReadOnlyList<TraitLinkEdgeFact> AllEdges { get; }

    public IReadOnlyList<TraitLinkEdgeFact> EdgesForKey(Guid traitKeyId) =>
        _edgesByTraitKeyId.TryGetValue(traitKeyId, out var edges)
            ? edges
            : [];

    public IReadOnlyList<TraitLinkEdgeFact> EdgesForFolder(Guid folderId) =>
        _edgesByFolderId.TryGetValue(folderId, out var edges)
            ? edges
            : [];

    public IReadOnlyList<TraitLinkEdgeFact> OutgoingEdges(Guid tagId) =>
        _outgoingEdgesByTagId.TryGetValue(tagId, out var edges)
            ? edges
            : [];

    public IReadOnlyList<TraitLinkEdgeFact> IncomingEdges(Guid tagId) =>
        _incomingEdgesByTagId.TryGetValue(tagId, out var edges)
            ? edges
            : [];

    /// <summary>
    /// Builds a new lookup from the tag's outgoing edges on each call, so repeated calls pay for a
    /// pass over those edges every time.
    /// </summary>
    public ILookup<Guid, TraitLinkEdgeFact> OutgoingByKey(Guid tagId) =>
        OutgoingEdges(tagId).ToLookup(edge => edge.TraitKeyId);

    public ILookup<Guid, TraitLinkEdgeFact> IncomingByKey(Guid tagId) =>
        IncomingEdges(tagId).ToLookup(edge => edge.TraitKeyId);

    /// <summary>
    /// Keeps each key and target pair once, in first-seen order; for example, two edges from the
    /// tag to B under key K give the single entry (K, B).
    /// </summary>
    public IReadOnlyList<(Guid TraitKeyId, Guid TargetTagId)> DistinctOutgoingTargetsByKey(Guid tagId) =>
        OutgoingEdges(tagId)
            .Select(edge => (edge.TraitKeyId, edge.TargetTagId))
            .Distinct()
            .ToList();

    /// <summary>
    /// Counts edges, not neighbours: an edge from the tag to itself sits in both lists and counts
    /// twice, and duplicate edges each count.
    /// </summary>
    public int ConnectednessCount(Guid tagId) =>
        OutgoingEdges(tagId).Count + IncomingEdges(tagId).Count;
}
