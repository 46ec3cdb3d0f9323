/*
 * Builds the read-only workspace snapshot a viewer displays, using the layout input produced from
 * the project's workspace manager. The scope decides two things: whether workspace visuals (lanes,
 * scenes, timestamps, colors, connector reasons) are included, and whether connector consequences
 * are included. Focuses, connectors and timeline entries are projected in every case. Without
 * visuals, the real lane layout is replaced by one lane per area that focuses use, and all focuses
 * move onto it. Empty strings are turned into null throughout, so the viewer only has to handle
 * absent values.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Rendering;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Workspace;
using Elvoro.VisualCore.Graph;

namespace Elvoro.Persistence.ViewerArtifact;

internal static class WorkspaceViewerSnapshotProjector
{
    internal static WorkspaceViewerSnapshot Project(
        ProjectManager projectManager,
        IReadOnlyList<TimelineEntry> timelineEntries,
        ViewerPublishScope scope)
    {
        ArgumentNullException.ThrowIfNull(projectManager);
        ArgumentNullException.ThrowIfNull(timelineEntries);
        ArgumentNullException.ThrowIfNull(scope);

        // These two flags are read once and passed into the per-item projections below.
        bool includeWorkspaceVisual = scope.Includes(ViewerSectionKind.Workspace);
        bool includeConsequences = scope.Includes(ViewerSectionKind.Consequences);

        WorkspaceManager workspaceManager = projectManager.WorkspaceManager;
        WorkspaceLayoutInputResult inputResult = WorkspaceLayoutInputFactory.Build(workspaceManager);
        // Passes 5001 and compares the count with 5000, so the flag is set only when more than
        // 5000 routes come back.
        bool focusHasMoreThanMaximumRoutes =
            FocusTimelineRouteEnumerator.Enumerate(
                workspaceManager.CaptureFocusGraph(),
                5001).Count
            > 5000;

        // Used by ProjectScene to mark each scene by its SceneId.
        IReadOnlySet<Guid> onScreenSceneIds = SceneViewerRootMembership.OnScreenSceneIds(
            projectManager.ActiveWorkspace);

        WorkspaceViewerFocus[] focuses = inputResult.Focuses
            .Select(focus => ProjectFocus(focus, includeWorkspaceVisual))
            .ToArray();
        WorkspaceViewerConnector[] connectors = inputResult.Connectors
            .Select(connector => ProjectConnector(connector, includeWorkspaceVisual, includeConsequences))
            .ToArray();

        WorkspaceViewerLane[] lanes;
        WorkspaceViewerScene[] scenes;
        WorkspaceViewerTimestamp[] timestamps;
        if (includeWorkspaceVisual)
        {
            var projectedLanes = new List<WorkspaceViewerLane>();
            // Story lanes and background lanes are numbered from 0 separately, so a lane is
            // identified by its area together with its index.
            for (int lane = 0; lane < inputResult.Input.Lanes.Count; lane++)
            {
                projectedLanes.Add(new WorkspaceViewerLane(
                    WorkspaceViewerArea.Story,
                    lane,
                    inputResult.Input.Lanes[lane].Length));
            }
            for (int lane = 0; lane < inputResult.Input.BackgroundLanes.Count; lane++)
            {
                projectedLanes.Add(new WorkspaceViewerLane(
                    WorkspaceViewerArea.Background,
                    lane,
                    inputResult.Input.BackgroundLanes[lane].Length));
            }
            lanes = projectedLanes.ToArray();
            scenes = inputResult.Scenes
                .Select(scene => ProjectScene(scene, onScreenSceneIds))
                .ToArray();
            timestamps = inputResult.Timestamps
                .Select(ProjectTimestamp)
                .ToArray();
        }
        else
        {
            // Without visuals, each area that occurs among the focuses gets one lane at index 0,
            // whose length is the largest focus end. For example, Story focuses at 0+10 and 5+20
            // give a Story lane of length 25. Max never sees an empty set because the areas come
            // from the focuses themselves; with no focuses there are no lanes.
            lanes = focuses
                .Select(focus => focus.Area)
                .Distinct()
                .Select(area => new WorkspaceViewerLane(
                    area,
                    0,
                    focuses.Where(focus => focus.Area == area).Max(focus => focus.Start + focus.Length)))
                .ToArray();
            // Every focus is placed on lane 0 to match the single lane per area built above.
            focuses = focuses
                .Select(focus => focus with { LaneIndex = 0 })
                .ToArray();
            scenes = [];
            timestamps = [];
        }

        // A missing root focus becomes null.
        return new WorkspaceViewerSnapshot(
            workspaceManager.RootFocusId?.Value,
            workspaceManager.TimelineEnd,
            lanes,
            focuses,
            scenes,
            timestamps,
            connectors,
            timelineEntries.Select(ProjectTimelineEntry).ToArray(),
            focusHasMoreThanMaximumRoutes);
    }

    /// <summary>
    /// The body color is dropped unless workspace visuals are in scope.
    /// </summary>
    private static WorkspaceViewerFocus ProjectFocus(
        WorkspaceFocusMetadata focus,
        bool includeWorkspaceVisual) => new(
            focus.FocusId,
            ToViewerArea(focus.Area),
            focus.LaneIndex,
            focus.Start,
            focus.Length,
            focus.IsChoice,
            focus.ForkSourceId,
            focus.Concept,
            includeWorkspaceVisual ? OptionalColor(focus.BodyColor) : null);

    /// <summary>
    /// The highlight color wins over the body color; an empty result becomes null.
    /// </summary>
    private static WorkspaceViewerScene ProjectScene(
        WorkspaceSceneMetadata scene,
        IReadOnlySet<Guid> onScreenSceneIds) => new(
            scene.WorkspaceSceneId,
            scene.SceneId,
            scene.OwnerFocusId,
            ToViewerArea(scene.Area),
            scene.Start,
            scene.Length,
            OptionalColor(FirstColor(scene.HighlightColor, scene.BodyColor)),
            onScreenSceneIds.Contains(scene.SceneId));

    private static WorkspaceViewerTimestamp ProjectTimestamp(
        WorkspaceTimestampMetadata timestamp) => new(
            timestamp.TimestampId,
            ToViewerArea(timestamp.Area),
            timestamp.StartIndex,
            timestamp.LengthIndex,
            OptionalText(timestamp.Text),
            OptionalColor(timestamp.BodyColor));

    /// <summary>
    /// Reason and colors need visuals in scope. Consequences need their own flag and otherwise
    /// become an empty array, not null.
    /// </summary>
    private static WorkspaceViewerConnector ProjectConnector(
        WorkspaceConnectorMetadata connector,
        bool includeWorkspaceVisual,
        bool includeConsequences) => new(
            connector.ConnectorId,
            connector.FromFocusId,
            connector.ToFocusId,
            connector.MergeIndex,
            connector.FanIndex,
            connector.FanCount,
            includeWorkspaceVisual ? OptionalText(connector.Reason) : null,
            includeWorkspaceVisual ? OptionalColor(connector.FromFocusBodyColor) : null,
            includeWorkspaceVisual ? OptionalColor(connector.TargetFocusBodyColor) : null,
            includeConsequences
                ? connector.Consequences.Select(ProjectConsequence).ToArray()
                : []);

    /// <summary>
    /// Outcome and tag ids are unwrapped to raw values; empty text becomes null.
    /// </summary>
    private static ViewerConsequence ProjectConsequence(
        ConsequenceData consequence) => new(
            consequence.OutcomeId.Value,
            consequence.SubjectTagIds.Select(tagId => tagId.Value).ToArray(),
            consequence.Scale,
            string.IsNullOrEmpty(consequence.Text) ? null : consequence.Text);

    /// <summary>
    /// Any area other than Background, including unknown values, maps to Story.
    /// </summary>
    private static WorkspaceViewerArea ToViewerArea(WorkspaceTimestampArea area) => area switch
    {
        WorkspaceTimestampArea.Background => WorkspaceViewerArea.Background,
        _ => WorkspaceViewerArea.Story
    };

    /// <summary>
    /// Picked choice ids are sorted, so the output order does not depend on the order in which they
    /// were stored.
    /// </summary>
    private static ViewerTimelineEntry ProjectTimelineEntry(TimelineEntry entry) => new(
        entry.Id.Value,
        entry.CustomTitle,
        entry.PickedChoiceFocusIds
            .Select(focusId => focusId.Value)
            .OrderBy(focusId => focusId)
            .ToArray());

    private static string? OptionalColor(string? color) =>
        string.IsNullOrEmpty(color) ? null : color;

    private static string? OptionalText(string? text) =>
        string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// Falls back when preferred is null or empty. The fallback may itself be empty, and
    /// OptionalColor then turns it into null.
    /// </summary>
    private static string? FirstColor(string? preferred, string? fallback) =>
        string.IsNullOrEmpty(preferred) ? fallback : preferred;
}
