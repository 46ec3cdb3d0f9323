using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Workspace.Focuses.Utils;

/// <summary>
/// A scene may never inhabit the unsealed tail after the final real timestamp. For the check, the
/// final timestamp's range is stretched to the required end (or one range up to it is assumed when
/// there are no timestamps), and every scene, shifted to the prospective focus start, must lie inside
/// one of these ranges.
/// </summary>
internal static class TimestampCoverageGuard
{
    public static void RequireScenesFitTimestamps(WorkspaceManager workspace, WorkspaceTimestampArea area,
        int requiredEndIndex, int prospectiveFocusStart, IEnumerable<WorkspaceScene> scenes)
    {
        var timestampRanges = EffectiveRanges(workspace, area, requiredEndIndex);
        foreach (var scene in scenes)
        {
            // Scene ranges are relative to their focus, so they are shifted to the prospective
            // start before comparison with absolute timestamp ranges.
            var sceneWorldRange = scene.Range.Shift(prospectiveFocusStart);
            // Each scene must fit inside one range; a scene spanning two adjacent timestamps fails
            // even when together they cover it.
            if (!timestampRanges.Any(timestampRange => timestampRange.Contains(sceneWorldRange)))
            {
                throw new HighLevelValidateException("A scene would no longer be fully covered by exactly one timestamp.");
            }
        }
    }

    private static List<HalfOpenRange> EffectiveRanges(WorkspaceManager workspace, WorkspaceTimestampArea area, int requiredEndIndex)
    {
        var ranges = workspace.TimestampTrack(area).Items
            .Select(timestamp => workspace.GetTimestampIndexRange(timestamp, area))
            .ToList();
        if (ranges.Count == 0)
            return requiredEndIndex > 0 ? [new HalfOpenRange(0, requiredEndIndex)] : ranges;

        var last = ranges.Count - 1;
        // Only the last range is stretched, and only when it ends before the required end; a range
        // already reaching past it is kept as is.
        if (ranges[last].End < requiredEndIndex)
            ranges[last] = new HalfOpenRange(ranges[last].Start, requiredEndIndex - ranges[last].Start);
        return ranges;
    }
}
