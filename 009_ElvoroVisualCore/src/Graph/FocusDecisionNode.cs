/*
 * Immutable records describe a recursive decision tree: each node holds options, nested child
 * nodes and rejoin links, all keyed by focus Guids.
 */
using System;
using System.Collections.Generic;

namespace Elvoro.VisualCore.Graph
{
    public sealed record FocusDecisionNode(
        Guid SourceFocusId,
        IReadOnlyList<FocusGraphNode> Options,
        Guid? UnlockedByFocusId,
        IReadOnlyList<FocusDecisionNode> Children,
        IReadOnlyList<FocusDecisionRejoin> Rejoins);

    /// <summary>
    /// Holds only two Guids, so record value equality makes any two rejoins with the same pair of
    /// ids compare equal.
    /// </summary>
    public sealed record FocusDecisionRejoin(
        Guid FromOptionFocusId,
        Guid RejoinsSourceFocusId);
}
