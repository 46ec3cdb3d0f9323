using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Workspace;

/// <summary>
/// Per-connector input to the gap policy: the target focus, the merge index,
/// the source's end index and the target's start index.
/// </summary>
public readonly record struct WorkspaceConnectorGapInput(
    Guid TargetFocusId,
    int MergeIndex,
    int SourceEndIndex,
    int TargetStartIndex);

/// <summary>
/// Turns connectors into minimum gap widths, one entry per anchor, sorted by anchor. Empty input
/// yields an empty list.
/// </summary>
public static class WorkspaceGapPolicy
{
    /// <summary>
    /// The reason-card gap requirements: one per connector-source end index,
    /// sized by <see cref="WorkspaceGeometry.ReasonGapWidthFor"/> over the
    /// number of connectors leaving it, ordered by anchor.
    /// </summary>
    public static IReadOnlyList<WorkspaceGapRequirement> ReasonCardGapAnchors(
        IReadOnlyList<WorkspaceConnectorGapInput> connectors)
        => connectors
            .GroupBy(connector => connector.SourceEndIndex)
            .Select(group => new WorkspaceGapRequirement(
                group.Key,
                WorkspaceGeometry.ReasonGapWidthFor(group.Count())))
            .OrderBy(requirement => requirement.AnchorIndex)
            .ToArray();

    /// <summary>
    /// Target-entry gap requirements. Connectors whose merge index is their
    /// target start get a target seam, the others a merge gutter; each is
    /// grouped by target focus and merge index and sized by its connector
    /// count. Where several requirements share one anchor, the larger width
    /// wins.
    /// </summary>
    public static IReadOnlyList<WorkspaceGapRequirement> TargetEntryGapRequirements(
        IReadOnlyList<WorkspaceConnectorGapInput> connectors)
    {
        // Grouping by target and merge index keeps distinct targets at one index as separate
        // requirements, each sized by its own connector count.
        var entryGaps = connectors
            .Where(connector => connector.MergeIndex == connector.TargetStartIndex)
            .GroupBy(connector => (connector.TargetFocusId, connector.MergeIndex))
            .Select(group => new WorkspaceGapRequirement(
                group.Key.MergeIndex,
                WorkspaceGeometry.ConnectorTargetSeamWidth(group.Count())));

        var mergeGaps = connectors
            .Where(connector => connector.MergeIndex != connector.TargetStartIndex)
            .GroupBy(connector => (connector.TargetFocusId, connector.MergeIndex))
            .Select(group => new WorkspaceGapRequirement(
                group.Key.MergeIndex,
                WorkspaceGeometry.ConnectorMergeGutterWidth(group.Count())));

        // Requirements that share an anchor collapse to the largest width, not a sum. A seam for
        // two connectors and a gutter for one at index 7 leave a single requirement at 7.
        return entryGaps
            .Concat(mergeGaps)
            .GroupBy(requirement => requirement.AnchorIndex)
            .Select(group => new WorkspaceGapRequirement(
                group.Key,
                group.Max(requirement => requirement.MinimumWidth)))
            .OrderBy(requirement => requirement.AnchorIndex)
            .ToArray();
    }
}
