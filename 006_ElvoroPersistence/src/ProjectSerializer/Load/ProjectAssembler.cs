/*
 * Rebuilds a live ProjectManager from entities already hydrated into an ObjectPool, using the
 * manifest DTOs as the sole source of which entities belong and in what order. AssembleProject
 * builds the default workspace, the library, the corkboard, the map, the timelines and any named
 * series workspaces, passing one ProjectQuarantine and one IMutationEvents to the library,
 * corkboard, map, timeline managers and the project. The private helpers resolve manifest ids
 * against the pool, drop recycled rows where the caller asks, and throw PersistenceException on
 * any missing, duplicate or mismatched record. After the graph is built, whole-project checks run
 * on folder cycles, scene-root custody and tag-root membership, so the project is returned only if
 * every check passes.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Graph;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Persistence.ProjectSerializer.Load;

/// <summary>
/// Rebuilds live project graphs from hydrated pool objects plus manifest order.
/// Manifest truth is never inferred from whichever records happened to survive in the pool.
/// </summary>
internal static class ProjectAssembler
{
    /// <summary>
    /// Order matters: the workspace is built and validated first, then the library registries,
    /// corkboard, map and timelines, then the project and its series workspaces, and only then the
    /// structural checks that need the finished project. Any failure throws PersistenceException
    /// and no partial project is returned.
    /// </summary>
    public static ProjectManager AssembleProject(
        ProjectRootDto projectRoot,
        WorkspaceManagerDto workspaceDto,
        LibraryManagerDto libraryDto,
        Elvoro.AppDomain.Library.Tags.TagManager.TagRegistry registry,
        Elvoro.AppDomain.Library.Tags.TagItems.TraitKeyFolder traitRoot,
        Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder metricRoot,
        Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder markerRoot,
        Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder outcomeRoot,
        CorkboardManagerDto corkboardDto,
        MapManagerDto mapDto,
        RecycleBin libraryRecycleBin,
        ObjectPool pool,
        IMutationEvents mutationEvents,
        CancellationToken cancellationToken = default)
    {
        // Lanes are added in manifest order; an id the pool cannot resolve throws instead of being
        // skipped, so the track never silently loses a lane.
        var lane = TrackFactory.NewIdentityResize<Lane>();
        foreach (var laneId in workspaceDto.LaneIds)
            if (pool.TryGet<Lane>(laneId, out var restoredLane)) lane.Add(restoredLane);
            else throw MissingManifestEntity("workspace", "Lane", laneId);

        // Background lanes follow the same rule as foreground lanes but fill a separate track.
        var backgroundLane = TrackFactory.NewIdentityResize<Lane>();
        foreach (var backgroundLaneId in workspaceDto.BackgroundLaneIds)
            if (pool.TryGet<Lane>(backgroundLaneId, out var restoredBackgroundLane)) backgroundLane.Add(restoredBackgroundLane);
            else throw MissingManifestEntity("workspace", "Lane", backgroundLaneId);

        var time = TrackFactory.NewUnboundedResizableSpan<Timestamp>(16);
        var backgroundTime = TrackFactory.NewUnboundedResizableSpan<Timestamp>(16);
        // Each call checks that ids and layouts agree one-to-one and that each layout length
        // matches the pooled timestamp before anything is added.
        AssembleTimestamps(workspaceDto.TimestampIds, workspaceDto.TimestampLayouts, time, pool);
        AssembleTimestamps(workspaceDto.BackgroundTimestampIds, workspaceDto.BackgroundTimestampLayouts, backgroundTime, pool);

        var ws = new WorkspaceManager(lane, time, null, backgroundLane, backgroundTime);
        // A saved root id is only honored after three checks: it resolves to a focus, its Type is
        // a defined enum value, and no other focus starts earlier. For example, a root starting at
        // 5 with another focus starting at 3 throws.
        if (workspaceDto.RootFocusId is { } rootFocusId)
        {
            var savedRoot = ws.FindFocus(new FocusId(rootFocusId));
            // Live mutation cannot admit a non-root minimum. Durable graph
            // load repeats the invariant, never promoting the earliest
            // survivor just because the saved root was malformed.
            if (savedRoot == null
                || !Enum.IsDefined(savedRoot.Type)
                || ws.GetAllFocuses().Any(focus => focus.Start < savedRoot.Start))
            {
                throw new PersistenceException(
                    $"Workspace root focus {rootFocusId:D} is missing or violates root invariants.",
                    "assemble canonical workspace",
                    null);
            }
            // Assignment happens only after the checks above, so a rejected root never reaches the
            // workspace.
            ws.AssignRootFocus(new FocusId(rootFocusId));
        }
        else if (ws.GetAllFocuses().Any())
        {
            // Only a genuinely empty timeline may omit a root. Never infer
            // ownership from a neighboring Focus or from whichever pooled row
            // happened to load first.
            throw new PersistenceException(
                "A non-empty workspace must declare its canonical root focus.",
                "assemble canonical workspace",
                null);
        }

        // Runs after the root is assigned so the validator sees the final root choice; validator
        // failures are rethrown as PersistenceException.
        RequireValidWorkspaceStructure(ws);

        // Root tag folders keep manifest order; their coverage of TagTypes is checked at the end
        // by RequireExactTagRootMembership.
        var tagRoot = TrackFactory.NewIdentityStack<TagFolder>();
        foreach (var rootId in libraryDto.RootTagFolderIds)
            if (pool.TryGet<TagFolder>(rootId, out var rootTag))
                tagRoot.Add(rootTag);
            else throw MissingManifestEntity("library", "TagFolder", rootId);

        // Each of the six fixed library roots must resolve in the pool as the named folder type,
        // otherwise loading stops with the manifest name and id in the message.
        if (!pool.TryGet<SceneFolder>(libraryDto.StoryPositionRootFolderId, out var loadedStoryRoot))
            throw MissingManifestEntity("library", "SceneFolder", libraryDto.StoryPositionRootFolderId);
        if (!pool.TryGet<SceneFolder>(libraryDto.OffScreenPositionRootFolderId, out var loadedOffScreenRoot))
            throw MissingManifestEntity("library", "SceneFolder", libraryDto.OffScreenPositionRootFolderId);
        if (!pool.TryGet<SceneFolder>(libraryDto.PotentialScenePositionRootFolderId, out var loadedPotentialRoot))
            throw MissingManifestEntity("library", "SceneFolder", libraryDto.PotentialScenePositionRootFolderId);
        if (!pool.TryGet<BackgroundNoteFolder>(libraryDto.BackgroundNoteRootFolderId, out var loadedBackgroundRoot))
            throw MissingManifestEntity("library", "BackgroundNoteFolder", libraryDto.BackgroundNoteRootFolderId);
        if (!pool.TryGet<AssetFolder>(libraryDto.ImageAssetRootFolderId, out var loadedImagesRoot))
            throw MissingManifestEntity("library", "AssetFolder", libraryDto.ImageAssetRootFolderId);
        if (!pool.TryGet<AssetFolder>(libraryDto.IconAssetRootFolderId, out var loadedIconsRoot))
            throw MissingManifestEntity("library", "AssetFolder", libraryDto.IconAssetRootFolderId);

        // Shared library definitions are identified by manifest identity, not
        // by names. Rebuilding the registry in manifest order restores exact
        // cross-save ordering for decisions, reports, and convergence fingerprints.
        var metricRegistry = new Elvoro.AppDomain.Metrics.MetricRegistry(BuildExactOrderedSet(
            libraryDto.MetricKeyIds,
            pool.GetAll<MetricKey>(),
            libraryRecycleBin,
            key => key.Id.Value,
            nameof(MetricKey)));
        // Markers use the same exact-match rule as metrics: the manifest must list every
        // non-recycled pooled Marker exactly once.
        var markerRegistry = new Elvoro.AppDomain.Beats.MarkerRegistry(BuildExactOrderedSet(
            libraryDto.MarkerIds,
            pool.GetAll<Marker>(),
            libraryRecycleBin,
            marker => marker.Id.Value,
            nameof(Marker)));
        // Outcomes follow the same exact-match rule, with recycled Outcomes excluded before
        // comparison.
        var outcomeRegistry = new Elvoro.AppDomain.Outcomes.OutcomeRegistry(BuildExactOrderedSet(
            libraryDto.OutcomeIds,
            pool.GetAll<Outcome>(),
            libraryRecycleBin,
            outcome => outcome.Id.Value,
            nameof(Outcome)));
        // One quarantine instance is shared by the library, corkboard, map, timeline managers and
        // the project.
        var quarantine = new ProjectQuarantine();
        var lib = new LibraryManager(
            registry,
            tagRoot,
            traitRoot,
            loadedStoryRoot,
            loadedOffScreenRoot,
            loadedPotentialRoot,
            loadedBackgroundRoot,
            loadedImagesRoot,
            loadedIconsRoot,
            metricRoot,
            markerRoot,
            outcomeRoot,
            metricRegistry,
            markerRegistry,
            outcomeRegistry,
            mutationEvents,
            quarantine);
        // Presets are checked against every pooled TraitFilterPreset with no recycle-bin
        // filtering, and loaded in manifest order.
        lib.TraitFilterPresets.LoadPresets(BuildExactOrderedPresetList(libraryDto.TraitFilterPresetIds, pool.GetAll<TraitFilterPreset>()));

        // Image assets have no manifest list here; every pooled ImageAsset not in the recycle bin
        // is restored, in the order the pool returns them.
        foreach (var asset in pool.GetAll<ImageAsset>()
            .Where(asset => !libraryRecycleBin.Items.Contains(asset.Id.Value)))
            lib.RestoreLoadedAsset(asset);

        var corkboard = new CorkboardManager(mutationEvents, quarantine);
        // A missing theme name falls back to the Studio theme's name before lookup.
        corkboard.ActiveTheme = SnippetColorTheme.FindByName(corkboardDto.ActiveThemeName ?? SnippetColorTheme.Studio.Name);
        // A null custom color list is treated as empty.
        foreach (var color in corkboardDto.CustomColors ?? new List<Elvoro.Persistence.Dtos.Shared.ItemColorDto>())
            corkboard.CustomColors.Add(Elvoro.Persistence.Dtos.Shared.ItemColorDto.ToDomain(color));

        // A snippet that is in the recycle bin is reported the same way as one absent from the
        // pool.
        foreach (var snippetId in corkboardDto.SnippetIds)
            if (pool.TryGet<Snippet>(snippetId, out var snippet) && !libraryRecycleBin.Items.Contains(snippetId)) corkboard.Add(snippet);
            else throw MissingManifestEntity("corkboard", "Snippet", snippetId);
        foreach (var connectionDto in corkboardDto.Connections)
        {
            // Both endpoints must resolve in the pool and be listed in the corkboard's own snippet
            // ids, so a connection cannot point at a recycled or unlisted snippet.
            if (!pool.TryGet<Snippet>(connectionDto.FromId, out var from)
                || !pool.TryGet<Snippet>(connectionDto.ToId, out var to)
                || !corkboardDto.SnippetIds.Contains(connectionDto.FromId)
                || !corkboardDto.SnippetIds.Contains(connectionDto.ToId))
            {
                throw new PersistenceException(
                    $"Corkboard connection {connectionDto.Id:D} has an endpoint outside live membership.",
                    "assemble canonical corkboard",
                    null);
            }

            corkboard.AddConnection(new SnippetConnection(new SnippetConnectionId(connectionDto.Id), from, to));
        }

        // A null background element list is treated as empty.
        foreach (var elementDto in corkboardDto.BackgroundElements ?? new List<Elvoro.Persistence.Dtos.Corkboard.CorkboardBackgroundElementDto>())
        {
            // An unknown kind is fatal, unlike alignment below, because the kind also selects the
            // default style.
            if (!Enum.TryParse<CorkboardBackgroundElementKind>(elementDto.Kind, out var kind))
                throw new PersistenceException(
                    $"Unknown corkboard background element kind '{elementDto.Kind}'.",
                    "assemble canonical corkboard",
                    null);
            // Both colors must be present to build a custom color; if either is null the first
            // Studio palette color is used.
            var color = (elementDto.BodyColor != null && elementDto.HighlightColor != null)
                ? new ItemColor(elementDto.BodyColor, elementDto.HighlightColor)
                : SnippetColorTheme.Studio.Palette[0];
            // An unparsable or missing alignment falls back to the default alignment for this
            // element kind rather than failing.
            var alignment = Enum.TryParse<CorkboardTextAlignment>(elementDto.TextAlignment, out var parsedAlignment)
                ? parsedAlignment
                : CorkboardBackgroundTextStyle.DefaultFor(kind).Alignment;
            // Font size defaults to 18 when absent and is clamped to the range 8 to 96; for
            // example 4 becomes 8 and 120 becomes 96.
            var style = new CorkboardBackgroundTextStyle(
                Math.Clamp(elementDto.FontSize ?? 18, 8, 96),
                elementDto.Bold ?? false,
                alignment,
                elementDto.Italic ?? false);
            corkboard.AddBackgroundElement(new CorkboardBackgroundElement(
                elementDto.Id,
                kind,
                elementDto.Text,
                new Rect((elementDto.X, elementDto.Y), elementDto.Width, elementDto.Height),
                color,
                style));
        }

        // Map images and location points are added in manifest order; recycled or unresolved ids
        // both throw.
        var map = new MapManager(mutationEvents, quarantine);
        foreach (var mapImageId in mapDto.MapImageIds)
            if (pool.TryGet<MapImage>(mapImageId, out var mapImage) && !libraryRecycleBin.Items.Contains(mapImageId)) map.Add(mapImage);
            else throw MissingManifestEntity("map", "MapImage", mapImageId);
        foreach (var pointId in mapDto.LocationPointIds)
            if (pool.TryGet<LocationPoint>(pointId, out var point) && !libraryRecycleBin.Items.Contains(pointId)) map.AddPoint(point);
            else throw MissingManifestEntity("map", "LocationPoint", pointId);

        var timelineManager = new TimelineManager(mutationEvents, quarantine);
        // The project-wide timeline union must also be a true set before
        // any aggregate caller inspects or replaces it. Without this check a
        // byte-valid manifest could contain two entity ids for the same
        // workspace/choice path and only the last duplicate would survive.
        var loadedTimelineEntries = pool.GetAll<TimelineEntry>();
        // The uniqueness check runs over every pooled TimelineEntry before the project-wide
        // manager loads them.
        RequireUniqueTimelineChoiceSets(loadedTimelineEntries, "project");
        timelineManager.LoadEntries(loadedTimelineEntries);

        var project = new ProjectManager(
            new ProjectId(projectRoot.Id),
            libraryRecycleBin,
            lib,
            ws,
            timelineManager,
            corkboard,
            map,
            mutationEvents,
            quarantine,
            projectRoot.CoverageIgnoredKeys);

        // With no named workspaces, the project keeps only the default workspace built above.
        if (workspaceDto.Workspaces.Count > 0)
        {
            // Select is deferred; ToList forces it, so any missing entity in any workspace throws
            // before LoadWorkspaces is called.
            var workspaces = workspaceDto.Workspaces.Select(entryDto =>
            {
                var seriesManager = AssembleSeriesWorkspace(entryDto, pool);

                var seriesTimeline = new TimelineManager(mutationEvents, quarantine);
                // Series timelines are resolved by the workspace's own manifest ids, not by taking
                // all pooled entries; a missing id throws from inside the projection.
                var scopedTimelineEntries = entryDto.TimelineEntryIds
                    .Select(id => pool.TryGet<TimelineEntry>(id, out var timelineEntry)
                        ? timelineEntry
                        : throw MissingManifestEntity("workspace", "TimelineEntry", id))
                    .ToList();
                // The scope label carries the workspace id so a duplicate can be traced to its
                // workspace.
                RequireUniqueTimelineChoiceSets(scopedTimelineEntries, $"workspace {entryDto.Id:D}");
                seriesTimeline.LoadEntries(scopedTimelineEntries);

                // Restore the workspace's own roots as an exact custody partition.
                // Reconstructing Story from pooled non-built-in Scene rows is unsafe
                // because Story, OffScreen, and Potential are three explicit scopes.
                if (!pool.TryGet<SceneFolder>(entryDto.StoryScenePositionRootId, out var storyRoot))
                    throw MissingManifestEntity("workspace", "SceneFolder", entryDto.StoryScenePositionRootId);
                if (!pool.TryGet<SceneFolder>(entryDto.OffScreenScenePositionRootId, out var offRoot))
                    throw MissingManifestEntity("workspace", "SceneFolder", entryDto.OffScreenScenePositionRootId);
                if (!pool.TryGet<SceneFolder>(entryDto.PotentialScenePositionRootId, out var potRoot))
                    throw MissingManifestEntity("workspace", "SceneFolder", entryDto.PotentialScenePositionRootId);

                return new ProjectWorkspace(entryDto.Id, entryDto.Name, seriesManager,
                    seriesTimeline, storyRoot, offRoot, potRoot);
            }).ToList();

            // When no active id was saved, the first listed workspace becomes active; Count > 0
            // above guarantees index 0 exists.
            project.LoadWorkspaces(
                workspaces,
                workspaceDto.ActiveWorkspaceId ?? workspaces[0].Id,
                workspaceDto.SeriesEnabled);
        }

        // Reference membership is stronger than recycle retirement. A live,
        // placed Scene that names an absent Asset must fail closed instead of
        // becoming a visually clean project with a broken identity.
        foreach (var loadedWorkspace in project.Workspaces)
            RequireValidSceneRootMembership(loadedWorkspace, libraryRecycleBin);

        // Cancellation is checked once here, after assembly and before the whole-project
        // validation passes.
        cancellationToken.ThrowIfCancellationRequested();
        // Every pooled TraitFolder is passed as a root, so folders not reachable from any other
        // root are checked too; the shared visited set keeps each folder walked once.
        RequireAcyclicFolderTree<TraitFolder>(
            pool.GetAll<TraitFolder>(),
            folder => folder.Items.Items.OfType<TraitFolder>(),
            nameof(TraitFolder));
        // Tag folder cycles are checked from the manifest-ordered roots only.
        RequireAcyclicFolderTree<TagFolder>(
            tagRoot.Items,
            folder => folder.Items.Items.OfType<TagFolder>(),
            nameof(TagFolder));
        // Scene folder trees are checked from the three scope roots of every loaded workspace.
        RequireAcyclicFolderTree<SceneFolder>(
            project.Workspaces.SelectMany(entry => new[]
            {
                entry.StoryScenePosition,
                entry.OffScreenScenePosition,
                entry.PotentialScenePosition
            }),
            folder => folder.Items.Items.OfType<SceneFolder>(),
            nameof(SceneFolder));
        RequireAcyclicFolderTree<BackgroundNoteFolder>(
            new[] { loadedBackgroundRoot },
            folder => folder.Items.Items.OfType<BackgroundNoteFolder>(),
            nameof(BackgroundNoteFolder));
        RequireAcyclicFolderTree<AssetFolder>(
            new[] { loadedImagesRoot, loadedIconsRoot },
            folder => folder.Items.Items.OfType<AssetFolder>(),
            nameof(AssetFolder));
        RequireAcyclicFolderTree<LibraryDefinitionFolder>(
            new[] { metricRoot, markerRoot, outcomeRoot },
            folder => folder.Items.Items.OfType<LibraryDefinitionFolder>(),
            nameof(LibraryDefinitionFolder));
        // Definition-folder structure checks run only after the cycle check above has passed for
        // these roots.
        metricRoot.ThrowInvalidFolderStructure();
        markerRoot.ThrowInvalidFolderStructure();
        outcomeRoot.ThrowInvalidFolderStructure();

        // Placement receipts must fail closed once the live root universe is known.
        RequireExactTagRootMembership(registry, tagRoot.Items, libraryRecycleBin);
        // Reached only when every check above has passed.
        return project;
    }

    /// <summary>
    /// Builds one named-series workspace. Any missing manifest record is a hard failure.
    /// </summary>
    private static WorkspaceManager AssembleSeriesWorkspace(ProjectWorkspaceDto dto, ObjectPool pool)
    {
        // Lane and timestamp assembly mirrors the default workspace in AssembleProject.
        var lane = TrackFactory.NewIdentityResize<Lane>();
        foreach (var laneId in dto.LaneIds)
            if (pool.TryGet<Lane>(laneId, out var restoredLane)) lane.Add(restoredLane);
            else throw MissingManifestEntity("workspace", "Lane", laneId);

        var backgroundLane = TrackFactory.NewIdentityResize<Lane>();
        foreach (var backgroundLaneId in dto.BackgroundLaneIds)
            if (pool.TryGet<Lane>(backgroundLaneId, out var restoredBackgroundLane)) backgroundLane.Add(restoredBackgroundLane);
            else throw MissingManifestEntity("workspace", "Lane", backgroundLaneId);

        var time = TrackFactory.NewUnboundedResizableSpan<Timestamp>(16);
        var backgroundTime = TrackFactory.NewUnboundedResizableSpan<Timestamp>(16);
        AssembleTimestamps(dto.TimestampIds, dto.TimestampLayouts, time, pool);
        AssembleTimestamps(dto.BackgroundTimestampIds, dto.BackgroundTimestampLayouts, backgroundTime, pool);

        var ws = new WorkspaceManager(lane, time, null, backgroundLane, backgroundTime);
        // A saved root id is assigned directly here, without the earliest-start and enum checks
        // made for the default workspace; an empty workspace may omit the root.
        if (dto.RootFocusId is { } rootFocusId)
            ws.AssignRootFocus(new FocusId(rootFocusId));
        else if (ws.GetAllFocuses().Any())
            throw new PersistenceException(
                "A non-empty series workspace must declare its root focus.",
                "assemble canonical workspace",
                null);
        // Structural validation still runs on each series workspace before it is returned.
        RequireValidWorkspaceStructure(ws);
        return ws;
    }

    private static void RequireValidWorkspaceStructure(WorkspaceManager workspaceManager)
    {
        // Translates the validator's exception into PersistenceException, keeping its message and
        // the original as inner exception.
        try { WorkspaceStructuralValidator.Validate(workspaceManager); }
        catch (WorkspaceStructuralValidationException ex)
        {
            throw new PersistenceException(
                ex.Message,
                "assemble canonical workspace",
                ex);
        }
    }

    /// <summary>
    /// Detects cyclic nested containment before assembly. Expanding a cycle
    /// would never terminate, so a cyclic folder graph is rejected as data.
    /// </summary>
    internal static void RequireAcyclicFolderTree<TFolder>(
        IEnumerable<TFolder> roots,
        Func<TFolder, IEnumerable<TFolder>> getChildren,
        string entityKind) where TFolder : class, IFolder
    {
        // visited holds every folder already walked from any root; active holds only the folders
        // on the current path from the root, which is what a cycle revisits.
        var visited = new HashSet<Guid>();
        foreach (var root in roots)
        {
            // A root already reached from an earlier root is skipped; its subtree was already
            // walked.
            if (!visited.Add(((IUnique)root).Id)) continue;

            var active = new HashSet<Guid> { ((IUnique)root).Id };
            // An explicit stack of (folder, child enumerator) pairs replaces recursion, so deep
            // trees cannot overflow the call stack.
            var stack = new Stack<(TFolder Folder, IEnumerator<TFolder> Remaining)>();
            stack.Push((root, getChildren(root).GetEnumerator()));
            while (stack.Count > 0)
            {
                var frame = stack.Peek();
                // Each frame advances one child at a time, so a folder stays on the active path
                // until all its children are done.
                if (frame.Remaining.MoveNext())
                {
                    var child = frame.Remaining.Current;
                    // Meeting a folder that is on the current path means a cycle. Example: A
                    // contains B and B contains A; walking A then B finds A still active and
                    // throws.
                    if (active.Contains(((IUnique)child).Id))
                        throw new PersistenceException(
                            $"{entityKind} {((IUnique)child).Id:D} is an ancestor of {entityKind} {((IUnique)frame.Folder).Id:D}; the folder tree contains a cycle.",
                            "assemble canonical project",
                            null);
                    // A child reached by a second non-ancestor path is already visited and is not
                    // walked again; that shared folder is not treated as a cycle.
                    if (visited.Add(((IUnique)child).Id))
                    {
                        active.Add(((IUnique)child).Id);
                        stack.Push((child, getChildren(child).GetEnumerator()));
                    }
                    continue;
                }

                // When a folder's children are exhausted it leaves the current path, its
                // enumerator is disposed, and its frame is popped.
                active.Remove(((IUnique)frame.Folder).Id);
                frame.Remaining.Dispose();
                stack.Pop();
            }
        }
    }

    /// <summary>
    /// Fills target in manifest order, requiring each id to have exactly one layout whose length
    /// equals the pooled timestamp's Length.
    /// </summary>
    private static void AssembleTimestamps(
        IReadOnlyList<Guid> orderedIds,
        IReadOnlyList<TimestampLayout> layouts,
        SpanTrack<Timestamp> target,
        ObjectPool pool)
    {
        // Unequal counts mean an id without a layout or a layout without an id; both are rejected
        // before any lookup.
        if (orderedIds.Count != layouts.Count)
            throw new PersistenceException(
                "Timestamp membership and layout counts differ.",
                "assemble canonical workspace",
                null);
        // Layouts are keyed by timestamp id so each ordered id can look up its expected length.
        var lengthById = layouts.ToDictionary(layout => layout.Id, layout => layout.Length);
        if (lengthById.Count != orderedIds.Count)
            throw new PersistenceException(
                "Timestamp layouts contain duplicate identities.",
                "assemble canonical workspace",
                null);

        foreach (var id in orderedIds)
        {
            if (!pool.TryGet<Timestamp>(id, out var timestamp))
                throw MissingManifestEntity("workspace", "Timestamp", id);
            // Example: a layout saying length 3 for a timestamp whose pooled Length is 4 throws
            // instead of adding it.
            if (!lengthById.TryGetValue(id, out var length) || length != timestamp.Length)
                throw new PersistenceException(
                    $"Timestamp {id:D} does not match its canonical layout length.",
                    "assemble canonical workspace",
                    null);
            target.Add(timestamp);
        }
    }

    /// <summary>
    /// Returns the exception for the caller to throw, so it can be used in throw expressions; a
    /// message reads like "workspace manifest references missing live Lane" followed by the id.
    /// </summary>
    private static PersistenceException MissingManifestEntity(string manifest, string entityKind, Guid id) =>
        new(
            $"{manifest} manifest references missing live {entityKind} {id:D}.",
            "assemble canonical project",
            null);

    /// <summary>
    /// Checks a loaded workspace's scene roots against the custody derived from the library recycle
    /// bin.
    /// </summary>
    private static void RequireValidSceneRootMembership(
        ProjectWorkspace workspace,
        RecycleBin libraryRecycleBin)
    {
        try
        {
            // InvalidOperationException from the workspace check is rewrapped as
            // PersistenceException with the same message.
            workspace.ThrowIfInvalidSceneRootMembership(
                LibrarySceneRecycleCustody.ForWorkspace(workspace, libraryRecycleBin));
        }
        catch (InvalidOperationException ex)
        {
            throw new PersistenceException(
                ex.Message,
                "assemble canonical workspace",
                ex);
        }
    }

    /// <summary>
    /// Builds a registry set from pooled entities in manifest order, requiring the manifest to name
    /// exactly the non-recycled pooled entities, each once.
    /// </summary>
    private static NamedIdentitySet<T> BuildExactOrderedSet<T>(
        IReadOnlyList<Guid> orderedIds,
        IReadOnlyList<T> pooledEntities,
        RecycleBin recycleBin,
        Func<T, Guid> getId,
        string entityKind)
        where T : class, IUnique, IName
    {
        // Recycled entities are removed first, so a recycled record need not, and must not, appear
        // in the manifest.
        var liveById = pooledEntities
            .Where(entity => !recycleBin.Items.Contains(getId(entity)))
            .ToDictionary(getId);
        // Rejects repeated ids, an empty Guid, ids with no live record, and live records the
        // manifest omits. Example: manifest [A, B] with live {A, B, C} fails on 2 versus 3.
        if (orderedIds.Count != orderedIds.Distinct().Count()
            || orderedIds.Any(id => id == Guid.Empty || !liveById.ContainsKey(id))
            || orderedIds.Count != liveById.Count)
            throw new PersistenceException(
                $"The library manifest does not exactly and uniquely match live {entityKind} records.",
                "assemble canonical project",
                null);

        // Insertion follows manifest order, which is what restores cross-save ordering.
        var set = new NamedIdentitySet<T>();
        foreach (var id in orderedIds)
            set.Add(liveById[id]);
        return set;
    }

    /// <summary>
    /// Same exact-match rule as BuildExactOrderedSet, but every pooled preset counts as live
    /// because no recycle filtering is applied.
    /// </summary>
    private static List<TraitFilterPreset> BuildExactOrderedPresetList(
        IReadOnlyList<Guid> orderedIds,
        IReadOnlyList<TraitFilterPreset> pooledPresets)
    {
        var byId = pooledPresets.ToDictionary(preset => preset.Id);
        // Example: manifest [P1, P1] fails the distinct check; manifest [P1] with pooled {P1, P2}
        // fails the count check.
        if (orderedIds.Count != orderedIds.Distinct().Count()
            || orderedIds.Any(id => id == Guid.Empty || !byId.ContainsKey(id))
            || orderedIds.Count != byId.Count)
            throw new PersistenceException(
                "The library manifest does not exactly and uniquely match live TraitFilterPreset records.",
                "assemble canonical project",
                null);
        return orderedIds.Select(id => byId[id]).ToList();
    }

    private static void RequireUniqueTimelineChoiceSets(
        IEnumerable<TimelineEntry> entries,
        string scope)
    {
        // Choice focus paths are ordered. Their immutable focus ids must be
        // unique inside one set (branch decisions cannot visit a focus twice)
        // and the complete path is the timeline identity.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Each entry's picked choice focus ids form its identity path.
            var focusIds = entry.PickedChoiceFocusIds;
            // A path such as [F1, F2, F1] repeats F1 and is rejected.
            if (focusIds.Count != focusIds.Distinct().Count())
                throw new PersistenceException(
                    $"TimelineEntry {entry.Id.Value:D} in {scope} lists a duplicate Choice focus id within its own picked-choice set.",
                    "assemble canonical project",
                    null);
            // Two entries producing the same key, for example both [F1, F2], throw instead of one
            // replacing the other on load.
            if (!seen.Add(TimelineManager.PickedChoiceKey(focusIds)))
                throw new PersistenceException(
                    $"Two TimelineEntry records in {scope} share the same picked-choice-set identity.",
                    "assemble canonical project",
                    null);
        }
    }

    /// <summary>
    /// Tag roots are identified by durable type membership, not by type name.
    /// Corrupt rows naming absent types or repeating a type are rejected before
    /// type lookup can quietly drop a partition or merge two roots.
    /// </summary>
    private static void RequireExactTagRootMembership(
        TagRegistry registry,
        IReadOnlyList<TagFolder> rootFolders,
        RecycleBin libraryRecycleBin)
    {
        // Each live TagType must have exactly one root folder, and each root folder's type must be
        // live.
        var liveTypeIds = registry.Types.Items.Select(type => type.Id.Value).ToHashSet();
        var rootTypeIds = rootFolders.Select(folder => folder.Type.Id.Value).ToArray();
        // Example: live types {T1, T2} with roots typed [T1, T1] fail, since the distinct count 1
        // differs from 2 and T2 has no root.
        if (rootTypeIds.Length != rootTypeIds.Distinct().Count()
            || !liveTypeIds.SetEquals(rootTypeIds))
            throw new PersistenceException(
                "Library tag roots do not uniquely and exactly name live TagTypes.",
                "assemble canonical project",
                null);

        // Ids named by TagFolder placement receipts in the recycle bin.
        var recycledRootIds = libraryRecycleBin.Items.Items.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder)
            .Select(receipt => receipt.ItemId).ToHashSet();
        // Recycled TagFolders that have a TagFolder receipt; a receipt naming no folder in the
        // bin, or a folder id appearing twice, leaves the counts unequal below.
        var recycledRoots = libraryRecycleBin.Items.Items.OfType<TagFolder>()
            .Where(folder => recycledRootIds.Contains(folder.Id.Value)).ToArray();
        if (recycledRoots.Length != recycledRootIds.Count)
            throw new PersistenceException(
                "Library recycle placement names a missing or repeated TagFolder root.",
                "assemble canonical project",
                null);
        // Ids named by TagType placement receipts.
        var recycledRootEntityIds = libraryRecycleBin.Items.Items
            .OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagType)
            .Select(receipt => receipt.ItemId).ToHashSet();
        // TagFolder receipts with an empty OriginalParentId mark folders that were recycled as
        // roots, not as nested folders.
        var groupedRecycledRootIds = libraryRecycleBin.Items.Items.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder && receipt.OriginalParentId == Guid.Empty)
            .Select(receipt => receipt.ItemId).ToHashSet();
        // Each recycled TagType must have a receipt, and the set of receipts must name no type
        // that is absent from the bin.
        var recycledTypes = libraryRecycleBin.Items.Items.OfType<TagType>().ToArray();
        // Every recycled TagType needs a TagType receipt, and the bin must hold exactly one
        // recycled root of that type with a parentless TagFolder receipt. A type with zero or
        // two such roots fails.
        if (!recycledRootEntityIds.SetEquals(recycledTypes.Select(type => type.Id.Value)) ||
            recycledTypes.Any(type => recycledRoots.Count(root => groupedRecycledRootIds.Contains(root.Id.Value) && root.Type.Id == type.Id) != 1))
            throw new PersistenceException(
                "A recycled TagType must retain exactly one paired recycled root and both placement receipts.",
                "assemble canonical project",
                null);
        // Ids of every item in the recycle bin, used to require that recycled tag trees are fully
        // present in the bin.
        var recycledEntityIds = libraryRecycleBin.Items.Items.Select(item => ((IUnique)item).Id).ToHashSet();

        // Walks each root and all its descendant folders and tags, requiring every folder and tag
        // to carry the root's type and to appear only once across all roots; with
        // requireRecycledRows each must also be in the bin. Returns only the tag ids.
        HashSet<Guid> collectFolderTree(IEnumerable<TagFolder> roots, bool requireRecycledRows)
        {
            var membership = new HashSet<Guid>();
            var tags = new HashSet<Guid>();
            foreach (var rootFolder in roots)
            {
                // Every descendant folder must retain the root type.
                foreach (var folder in rootFolder.GetAllOfType<TagFolder>().Prepend(rootFolder))
                {
                    // The root itself is prepended so its own id is checked for duplicates and
                    // recycle custody too.
                    if (folder.Type.Id != rootFolder.Type.Id || !membership.Add(folder.Id.Value) ||
                        (requireRecycledRows && !recycledEntityIds.Contains(folder.Id.Value)))
                        throw new PersistenceException(
                            "A Library tag folder has invalid type, duplicate, or recycle custody.",
                            "assemble canonical project",
                            null);
                }
                // Tags anywhere under the root must share the root's type; a tag under two roots
                // throws on its second sighting.
                foreach (var tag in rootFolder.GetAllOfType<BaseTag>())
                {
                    if (tag.Type.Id != rootFolder.Type.Id || !tags.Add(tag.Id.Value) ||
                        (requireRecycledRows && !recycledEntityIds.Contains(tag.Id.Value)))
                        throw new PersistenceException(
                            "A Library tag has invalid type, duplicate, or recycle custody.",
                            "assemble canonical project",
                            null);
                }
            }
            return tags;
        }

        // Tags held under live roots must equal the registry's tags exactly, with none extra and
        // none missing.
        var liveTagIds = registry.Tags.Items.Select(tag => tag.Id.Value).ToHashSet();
        var containedTagIds = collectFolderTree(rootFolders, requireRecycledRows: false);
        if (!liveTagIds.SetEquals(containedTagIds))
            throw new PersistenceException(
                "Live Library tag-root membership does not exactly match the tag registry.",
                "assemble canonical project",
                null);
        // Recycled roots are checked for type, duplicate and custody only; their tag ids are not
        // compared with the registry.
        collectFolderTree(recycledRoots, requireRecycledRows: true);
    }
}
