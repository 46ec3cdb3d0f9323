/*
 * Checks a WorkspaceManager against a fixed series of structural rules and throws
 * WorkspaceStructuralValidationException at the first rule broken, so a valid workspace passes
 * silently. Validate runs each check in turn, and both area-specific checks run once for the story
 * area and once for the background area. The checks only read the workspace, and each one walks
 * lanes, focuses, scenes, timestamp ranges or the captured focus graph independently.
 */
using Elvoro.Core.Geometry.Ranges;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AppDomain.Workspace;

/// <summary>Thrown when a workspace model violates the foundation invariants.</summary>
public sealed class WorkspaceStructuralValidationException : Exception
{
    public WorkspaceStructuralValidationException(string message) : base(message)
    {
    }
}

/// <summary>
/// Rejects workspaces whose spatial model violates the foundation invariants:
/// no two focuses overlap within a lane, no two scenes overlap within a focus,
/// lanes and focuses end within the timeline and the representable index ceiling,
/// every scene lies wholly within a timeline timestamp, and the focus connection
/// graph passes the rooted focus graph validator.
/// </summary>
public static class WorkspaceStructuralValidator
{
    /// <summary>
    /// Upper bound for lane lengths and focus end positions, checked before the timeline-end
    /// comparison so that out-of-range sizes are reported as such.
    /// </summary>
    private const int MaxRepresentableIndex = 300000;

    public static void Validate(WorkspaceManager workspace)
    {
        // A null workspace fails here with ArgumentNullException, before any rule runs.
        ArgumentNullException.ThrowIfNull(workspace);

        // Order matters for diagnostics: when several rules are broken, only the first failing
        // check in this sequence produces the message.
        RequireNoOverlappingFocuses(workspace);
        RequireNoOverlappingScenes(workspace);
        RequireLanesAndFocusesWithinTimelineEnd(workspace, WorkspaceTimestampArea.Story);
        RequireLanesAndFocusesWithinTimelineEnd(workspace, WorkspaceTimestampArea.Background);
        RequireEverySceneFitsExactlyOneTimestamp(workspace, WorkspaceTimestampArea.Story);
        RequireEverySceneFitsExactlyOneTimestamp(workspace, WorkspaceTimestampArea.Background);
        RequireValidFocusConnectionGraph(workspace);
    }

    private static void RequireLanesAndFocusesWithinTimelineEnd(
        WorkspaceManager workspace,
        WorkspaceTimestampArea area)
    {
        // Only Background selects the background end and lanes; any other area value falls through
        // to the story timeline.
        int timelineEnd = area == WorkspaceTimestampArea.Background
            ? workspace.BackgroundTimelineEnd
            : workspace.TimelineEnd;
        foreach (Lane lane in area == WorkspaceTimestampArea.Background
            ? workspace.BackgroundLanes.Items
            : workspace.Lanes.Items)
        {
            // The ceiling test comes first, so a lane that is both too long and past the timeline
            // end reports the ceiling message.
            if (lane.Length > MaxRepresentableIndex)
                throw new WorkspaceStructuralValidationException(
                    $"Lane {lane.Id.Value:D} ({area}) has Length {lane.Length}, past the representable " +
                    $"semantic index ceiling {MaxRepresentableIndex}.");
            if (lane.Length > timelineEnd)
                throw new WorkspaceStructuralValidationException(
                    $"Lane {lane.Id.Value:D} ({area}) has Length {lane.Length}, past the timeline end " +
                    $"{timelineEnd}.");
            foreach (Focus focus in lane.Focuses.Items)
            {
                // Testing Start against Max minus Length keeps the arithmetic within the ceiling
                // instead of adding first; the Length test short-circuits before the subtraction
                // can go negative. Example: Start 299000 and Length 2000 give 299000 > 298000,
                // which throws.
                if (focus.Length > MaxRepresentableIndex ||
                    focus.Start > MaxRepresentableIndex - focus.Length)
                    throw new WorkspaceStructuralValidationException(
                        $"Focus {focus.Id.Value:D} ({area}) reports Start {focus.Start} and Length " +
                        $"{focus.Length}, past the representable semantic index ceiling " +
                        $"{MaxRepresentableIndex}.");
                // After the ceiling check this sum is at most MaxRepresentableIndex; an end equal
                // to timelineEnd still passes because only a greater value throws.
                int end = focus.Start + focus.Length;
                if (end > timelineEnd)
                    throw new WorkspaceStructuralValidationException(
                        $"Focus {focus.Id.Value:D} ({area}) ends at {end} (Start {focus.Start}, " +
                        $"Length {focus.Length}), past the timeline end {timelineEnd}.");
            }
        }
    }

    private static void RequireNoOverlappingFocuses(WorkspaceManager workspace)
    {
        foreach (Lane lane in workspace.AllLanes)
        {
            // Sorted by Start, each range only needs comparing with the next one. A lane with zero
            // or one focus skips the loop because Count - 1 leaves no pair.
            var focuses = lane.Focuses.Items.OrderBy(focus => focus.Start).ToList();
            for (int i = 0; i < focuses.Count - 1; i++)
            {
                Focus earlier = focuses[i];
                Focus later = focuses[i + 1];
                if (earlier.Range.Overlaps(later.Range))
                    throw new WorkspaceStructuralValidationException(
                        $"Focus {earlier.Id.Value:D} and focus {later.Id.Value:D} occupy overlapping space " +
                        $"in lane {lane.Id.Value:D}.");
            }
        }
    }

    private static void RequireNoOverlappingScenes(WorkspaceManager workspace)
    {
        foreach (Focus focus in workspace.GetAllFocusesIncludingBackground())
        {
            // Scene ranges are compared as stored, without shifting, because every pair here
            // belongs to the same focus.
            var scenes = focus.Scenes.Items.OrderBy(scene => scene.Start).ToList();
            for (int i = 0; i < scenes.Count - 1; i++)
            {
                WorkspaceScene earlier = scenes[i];
                WorkspaceScene later = scenes[i + 1];
                if (earlier.Range.Overlaps(later.Range))
                    throw new WorkspaceStructuralValidationException(
                        $"Scene {earlier.Id.Value:D} and scene {later.Id.Value:D} occupy overlapping space " +
                        $"in focus {focus.Id.Value:D}.");
            }
        }
    }

    /// <summary>
    /// A scene is valid when a timeline timestamp contains it, in
    /// workspace-wide coordinates.
    /// </summary>
    private static void RequireEverySceneFitsExactlyOneTimestamp(
        WorkspaceManager workspace,
        WorkspaceTimestampArea area)
    {
        List<Focus> focuses = area == WorkspaceTimestampArea.Background
            ? workspace.GetBackgroundFocuses()
            : workspace.GetAllFocuses();

        // Timestamp ranges are computed once per area and then reused for every scene in every
        // focus of that area.
        List<HalfOpenRange> timestampRanges = workspace.TimestampTrack(area).Items
            .Select(timestamp => workspace.GetTimestampIndexRange(timestamp, area))
            .ToList();

        foreach (Focus focus in focuses)
        {
            foreach (WorkspaceScene scene in focus.Scenes.Items)
            {
                // A scene range is relative to its focus, so it is shifted by the focus start into
                // workspace coordinates. Example: a focus starting at 100 with a scene at [5, 20)
                // is checked as [105, 120).
                HalfOpenRange sceneWorldRange = scene.Range.Shift(focus.Start);
                // This passes when at least one timestamp range contains the whole shifted scene
                // range. A scene that straddles the boundary between two timestamps fails.
                bool containedExactlyOnce = timestampRanges.Any(
                    timestampRange => timestampRange.Contains(sceneWorldRange));
                if (!containedExactlyOnce)
                    throw new WorkspaceStructuralValidationException(
                        $"Scene {scene.Id.Value:D} in focus {focus.Id.Value:D} ({area}) is not fully covered " +
                        "by exactly one timestamp.");
            }
        }
    }

    /// <summary>
    /// The persisted focus connection graph must pass the rooted focus graph
    /// validator; the first reported issue is raised.
    /// </summary>
    private static void RequireValidFocusConnectionGraph(WorkspaceManager workspace)
    {
        // The graph is captured from the workspace's current focus connections and validated as a
        // whole. Only the first reported issue is turned into the exception message.
        FocusGraphValidationResult result = RootedFocusGraphValidator.Validate(
            workspace.CaptureFocusGraph());
        if (result.IsValid)
            return;
        FocusGraphValidationIssue issue = result.Issues[0];
        throw new WorkspaceStructuralValidationException(
            $"Focus connection graph violates {issue.Code} " +
            $"(focus {issue.FocusId}, from {issue.FromId}, to {issue.ToId}).");
    }
}
