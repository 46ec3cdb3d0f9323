using System.Collections.Generic;

namespace Elvoro.VisualCore.Library.Graph;

public static class TraitLinkFilterCalculator
{
    /// <summary>
    /// Match one criterion against a concrete tag using its BOTH-directions
    /// edge list. Two opposite-direction links with a filtered target tag make
    /// that tag match BOTH for that criterion.
    /// A trait that is neither source nor target matches nothing.
    /// </summary>
    public static bool TryMatchCriterion(
        TraitLinkIndex index,
        Guid tagId,
        TraitFilterCriterion criterion,
        out TraitLinkMatchDirection direction)
    {
        ArgumentNullException.ThrowIfNull(index);

        // Folder criteria read the folder's edge list, otherwise the key's, both keyed by ScopeId.
        IReadOnlyList<TraitLinkEdgeFact> edges = criterion.IsFolder
            ? index.EdgesForFolder(criterion.ScopeId)
            : index.EdgesForKey(criterion.ScopeId);
        bool matchesSource = false;
        bool matchesTarget = false;

        foreach (TraitLinkEdgeFact edge in edges)
        {
            Guid? target = criterion.TargetTagId;
            // The tag matches as source when an edge leaves it toward the filtered target, or any
            // target if none is set.
            if (!matchesSource &&
                edge.SourceTagId == tagId &&
                (target is null || edge.TargetTagId == target))
            {
                matchesSource = true;
            }

            // The target side mirrors this: an edge into the tag from the filtered tag, or from
            // any tag.
            if (!matchesTarget &&
                edge.TargetTagId == tagId &&
                (target is null || edge.SourceTagId == target))
            {
                matchesTarget = true;
            }

            // Once both directions are found no further edge can change the outcome, so the scan
            // stops early.
            if (matchesSource && matchesTarget)
            {
                break;
            }
        }

        // When neither side matched, direction still falls through to Target, so callers should
        // read it only when the method returns true.
        direction = matchesSource && matchesTarget
            ? TraitLinkMatchDirection.Both
            : matchesSource
                ? TraitLinkMatchDirection.Source
                : TraitLinkMatchDirection.Target;
        return matchesSource || matchesTarget;
    }

    /// <summary>
    /// AND semantics across criteria. No criteria matches every tag.
    /// </summary>
    public static bool MatchesAll(
        TraitLinkIndex index,
        Guid tagId,
        IReadOnlyList<TraitFilterCriterion> criteria)
    {
        ArgumentNullException.ThrowIfNull(index);
        ArgumentNullException.ThrowIfNull(criteria);

        foreach (TraitFilterCriterion criterion in criteria)
        {
            // Stops at the first criterion that fails, so later criteria are never evaluated.
            if (!TryMatchCriterion(index, tagId, criterion, out _))
            {
                return false;
            }
        }

        return true;
    }
}
