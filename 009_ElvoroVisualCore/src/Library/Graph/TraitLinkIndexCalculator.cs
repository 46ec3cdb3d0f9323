/*
 * Builds a TraitLinkIndex in one pass over the edges, adding each edge in input order to groups by
 * trait key, source tag, target tag and every ancestor folder of its key. The mutable groups are
 * then frozen and handed to the index.
 */
using System.Collections.Frozen;

namespace Elvoro.VisualCore.Library.Graph;

public static class TraitLinkIndexCalculator
{
    public static TraitLinkIndex Calculate(
        IReadOnlyList<TraitLinkEdgeFact> edges,
        IReadOnlyList<TraitKeyAncestryFact> keyAncestry)
    {
        ArgumentNullException.ThrowIfNull(edges);
        ArgumentNullException.ThrowIfNull(keyAncestry);

        // ToDictionary throws if two ancestry facts share a trait key, so each key must appear at
        // most once.
        var ancestryByKey = keyAncestry.ToDictionary(fact => fact.TraitKeyId, fact => fact.AncestorFolderIds);
        var edgesByKey = new Dictionary<Guid, List<TraitLinkEdgeFact>>();
        var edgesByFolder = new Dictionary<Guid, List<TraitLinkEdgeFact>>();
        var outgoingEdgesByTag = new Dictionary<Guid, List<TraitLinkEdgeFact>>();
        var incomingEdgesByTag = new Dictionary<Guid, List<TraitLinkEdgeFact>>();
        var orderedEdges = new List<TraitLinkEdgeFact>(edges.Count);

        foreach (var edge in edges)
        {
            orderedEdges.Add(edge);

            Append(edgesByKey, edge.TraitKeyId, edge);
            Append(outgoingEdgesByTag, edge.SourceTagId, edge);
            Append(incomingEdgesByTag, edge.TargetTagId, edge);

            // An edge whose key has no ancestry fact stays out of every folder group but is still
            // reachable by key and by tag.
            if (!ancestryByKey.TryGetValue(edge.TraitKeyId, out var folderIds))
            {
                continue;
            }

            foreach (var folderId in folderIds)
            {
                // A folder listed twice for one key adds the edge twice to that folder's group.
                Append(edgesByFolder, folderId, edge);
            }
        }

        return new TraitLinkIndex(
            orderedEdges,
            Freeze(edgesByKey),
            Freeze(edgesByFolder),
            Freeze(outgoingEdgesByTag),
            Freeze(incomingEdgesByTag));
    }

    private static void Append(
        Dictionary<Guid, List<TraitLinkEdgeFact>> edgesByGroupId,
        Guid groupId,
        TraitLinkEdgeFact edge)
    {
        // The list is created on the first edge for an id, so no group is ever empty.
        if (!edgesByGroupId.TryGetValue(groupId, out var edges))
        {
            edges = [];
            edgesByGroupId[groupId] = edges;
        }

        edges.Add(edge);
    }

    private static FrozenDictionary<Guid, IReadOnlyList<TraitLinkEdgeFact>> Freeze(
        Dictionary<Guid, List<TraitLinkEdgeFact>> edgesByGroupId) =>
        edgesByGroupId.ToFrozenDictionary(pair => pair.Key, pair => (IReadOnlyList<TraitLinkEdgeFact>)pair.Value);
}
