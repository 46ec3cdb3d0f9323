/*
 * Builds the text of the five JSON manifest documents (library, workspace, corkboard, map and
 * project root) from a project's in-memory managers. CollectLogical reads each manager, reduces
 * its items to id lists and small layout records inside DTOs, and serializes each DTO into a
 * LogicalManifestEntry. BuildWorkspaceEntry adds one record for every entry in the project's
 * workspace list inside the workspace manifest. The code shown does no file writing and copies no
 * asset data; it returns only the serialized text.
 */
using System.Linq;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Dtos.Corkboard;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.Dtos.Shared;
using Elvoro.Persistence.Dtos.Workspace;

namespace Elvoro.Persistence.ProjectSerializer.Write.Plan;

/// <summary>
/// Walks a manager graph and produces logical text entries for every JSON
/// manifest document. Pure; no I/O, no assets.
/// </summary>
internal static class ManifestCollector
{
    /// <summary>
    /// Id lists keep the enumeration order of their source collections. The allowed-type map and
    /// the coverage keys are sorted explicitly, so those parts serialize the same way whatever
    /// order their items were added in.
    /// </summary>
    internal static List<LogicalManifestEntry> CollectLogical(ProjectManager project)
    {
        Elvoro.AppDomain.Library.LibraryManager library = project.LibraryManager;
        Elvoro.AppDomain.Library.Tags.TagManager.TagRegistry registry = library.Registry;

        var workspace = project.WorkspaceManager;
        // Lanes and timestamps are materialized once because each list feeds two DTO properties:
        // an id list and a layout list. Both properties then read the same snapshot.
        var lanes = workspace.Lanes.Items.ToList();
        var backgroundLanes = workspace.BackgroundLanes.Items.ToList();
        // Connections for the top-level workspace come from the shared WorkspacePersistenceGraph
        // helper. BuildWorkspaceEntry instead collects connections from each focus's outgoing
        // items.
        var connections = WorkspacePersistenceGraph.AllConnections(project).ToList();
        var timestamps = workspace.Timestamps.Items.ToList();
        var backgroundTimestamps = workspace.BackgroundTimestamps.Items.ToList();

        var snippets = project.Corkboard.GetAllSnippets().ToList();

        // In TraitKeyAllowedTypeIds, the entries are built in ascending key-id order and each list
        // of type ids is sorted. For example, a key allowing types 7 and 3 is written as [3, 7].
        var libraryDto = new LibraryManagerDto
        {
            TagTypeIds = registry.Types.Items.Select(type => type.Id.Value).ToList(),
            TagIds = registry.Tags.Items.Select(tag => tag.Id.Value).ToList(),
            TraitKeyIds = registry.TraitKeys.Items.Select(key => key.Id.Value).ToList(),
            MetricKeyIds = library.MetricRegistry.Keys.Items.Select(key => key.Id.Value).ToList(),
            MarkerIds = library.MarkerRegistry.Keys.Items.Select(marker => marker.Id.Value).ToList(),
            OutcomeIds = library.OutcomeRegistry.Keys.Items.Select(outcome => outcome.Id.Value).ToList(),
            TraitFilterPresetIds = library.TraitFilterPresets.Presets.Select(preset => preset.Id).ToList(),
            RootTagFolderIds = library.Tags.Items
                .Select(tf => tf.Id.Value)
                .ToList(),
            StoryPositionRootFolderId = library.StoryScenePosition.Id.Value,
            OffScreenPositionRootFolderId = library.OffScreenScenePosition.Id.Value,
            PotentialScenePositionRootFolderId = library.PotentialScenePosition.Id.Value,
            BackgroundNoteRootFolderId = library.BackgroundNoteRoot.Id.Value,
            ImageAssetRootFolderId = library.ImageAssetRoot.Id.Value,
            IconAssetRootFolderId = library.IconAssetRoot.Id.Value,
            RootTraitKeyFolderId = library.TraitRoot.Id.Value,
            MetricRootFolderId = library.MetricRoot.Id.Value,
            MarkerRootFolderId = library.MarkerRoot.Id.Value,
            OutcomeRootFolderId = library.OutcomeRoot.Id.Value,
            TraitKeyAllowedTypeIds = registry.AllowedTypes
                .OrderBy(pair => pair.Key.Id.Value)
                .ToDictionary(
                    pair => pair.Key.Id.Value,
                    pair => pair.Value
                        .Select(type => type.Id.Value)
                        .Order()
                        .ToList()),
        };

        // FocusLayouts lists every focus in the main lanes before any focus in the background
        // lanes. Each record pairs a focus id with its owning lane's id, start and length.
        // RootFocusId is written as null when the workspace has no root focus.
        var workspaceDto = new WorkspaceManagerDto
        {
            ActiveWorkspaceId = project.ActiveWorkspaceId,
            SeriesEnabled = project.IsSeriesEnabled,
            Workspaces = project.Workspaces
                .Select(entry => BuildWorkspaceEntry(project, entry))
                .ToList(),
            RootFocusId = workspace.RootFocusId?.Value,
            LaneIds = lanes.Select(b => b.Id.Value).ToList(),
            BackgroundLaneIds = backgroundLanes.Select(b => b.Id.Value).ToList(),
            TimestampIds = timestamps.Select(t => t.Id.Value).ToList(),
            TimestampLayouts = timestamps
                .Select(t => new TimestampLayout(t.Id.Value, t.Length))
                .ToList(),
            BackgroundTimestampIds = backgroundTimestamps.Select(timestamp => timestamp.Id.Value).ToList(),
            BackgroundTimestampLayouts = backgroundTimestamps
                .Select(timestamp => new TimestampLayout(timestamp.Id.Value, timestamp.Length))
                .ToList(),
            FocusLayouts = lanes.Concat(backgroundLanes)
                .SelectMany(b => b.Focuses.Items.Select(f => new FocusLayout(f.Id.Value, b.Id.Value, f.Start, f.Length)))
                .ToList(),
            ConnectorLayouts = connections
                .Select(c => new ConnectorLayout(c.Id.Value, c.FromId.Value, c.ToId.Value))
                .ToList(),
        };

        // CustomColors and BackgroundElements are written as null, not as an empty list, when the
        // corkboard has none. A background element's Kind and its text Alignment are stored as
        // enum names through ToString, so renaming those enum members changes the stored text.
        var corkboardDto = new CorkboardManagerDto
        {
            SnippetIds = snippets.Select(snippet => snippet.Id.Value).ToList(),
            ActiveThemeName = project.Corkboard.ActiveTheme.Name,
            CustomColors = project.Corkboard.CustomColors.Count == 0
                ? null
                : project.Corkboard.CustomColors.Select(ItemColorDto.From).ToList(),
            Connections = project.Corkboard.GetAllConnections()
                .Select(connection => new SnippetConnectionDto(
                    connection.Id.Value,
                    connection.From.Id.Value,
                    connection.To.Id.Value))
                .ToList(),
            BackgroundElements = project.Corkboard.BackgroundElements.Count == 0
                ? null
                : project.Corkboard.BackgroundElements
                    .Select(element => new CorkboardBackgroundElementDto(
                        element.Id,
                        element.Kind.ToString(),
                        element.Text,
                        element.Bounds.Left,
                        element.Bounds.Top,
                        element.Bounds.Width,
                        element.Bounds.Height,
                        element.Color.BodyColor,
                        element.Color.Highlight,
                        element.TextStyle.FontSize,
                        element.TextStyle.Bold,
                        element.TextStyle.Alignment.ToString(),
                        element.TextStyle.Italic))
                    .ToList(),
        };

        // The map manifest records only the ids of map images and location points.
        var mapDto = new MapManagerDto
        {
            MapImageIds = project.Map.GetAllMaps().Select(mapImage => mapImage.Id.Value).ToList(),
            LocationPointIds = project.Map.GetAllPoints().Select(point => point.Id.Value).ToList(),
        };

        // SchemaVersion is fixed at 2 for every save. Coverage keys are sorted with ordinal
        // comparison, so "b", "B", "a" is written as "B", "a", "b", because uppercase letters sort
        // before lowercase ones.
        var projectRootDto = new ProjectRootDto
        {
            Id = project.Id.Value,
            SchemaVersion = 2,
            CoverageIgnoredKeys = project.CoverageIgnoredKeys
                .OrderBy(key => key, System.StringComparer.Ordinal)
                .ToList(),
        };

        // Each entry carries a colon-form key, a dotted name and the serialized JSON. The list
        // capacity of 5 matches the five entries, which are always returned in this order.
        return new List<LogicalManifestEntry>(5)
        {
            new("manifest:library", "manifest.library", Serialize(libraryDto)),
            new("manifest:workspace", "manifest.workspace", Serialize(workspaceDto)),
            new("manifest:corkboard", "manifest.corkboard", Serialize(corkboardDto)),
            new("manifest:map", "manifest.map", Serialize(mapDto)),
            new("manifest:project-root", "manifest.project-root", Serialize(projectRootDto)),
        };
    }

    /// <summary>
    /// Builds the workspace DTO for one project workspace entry. It reads the entry's own
    /// WorkspaceManager, scene-position roots and timeline manager, and takes none of these from
    /// the project-level managers.
    /// </summary>
    private static ProjectWorkspaceDto BuildWorkspaceEntry(ProjectManager project, ProjectWorkspace entry)
    {
        Elvoro.AppDomain.Workspace.WorkspaceManager workspace = entry.Workspace;
        var lanes = workspace.Lanes.Items.ToList();
        var backgroundLanes = workspace.BackgroundLanes.Items.ToList();
        // Gathers focuses from both main and background lanes. This list is used only to build the
        // connector layouts below.
        var focuses = lanes.Concat(backgroundLanes)
            .SelectMany(lane => lane.Focuses.Items)
            .ToList();

        // ConnectorLayouts takes each connection from its source focus's Outgoing items.
        // TimelineEntryIds keeps only timeline entries whose CustomTitle is not null, empty or
        // whitespace, so untitled entries are left out of this list.
        return new ProjectWorkspaceDto
        {
            Id = entry.Id,
            Name = entry.Name,
            StoryScenePositionRootId = entry.StoryScenePosition.Id.Value,
            OffScreenScenePositionRootId = entry.OffScreenScenePosition.Id.Value,
            PotentialScenePositionRootId = entry.PotentialScenePosition.Id.Value,
            RootFocusId = workspace.RootFocusId?.Value,
            LaneIds = lanes.Select(lane => lane.Id.Value).ToList(),
            BackgroundLaneIds = backgroundLanes.Select(lane => lane.Id.Value).ToList(),
            TimestampIds = workspace.Timestamps.Items.Select(item => item.Id.Value).ToList(),
            BackgroundTimestampIds = workspace.BackgroundTimestamps.Items.Select(item => item.Id.Value).ToList(),
            TimestampLayouts = workspace.Timestamps.Items
                .Select(item => new TimestampLayout(item.Id.Value, item.Length))
                .ToList(),
            BackgroundTimestampLayouts = workspace.BackgroundTimestamps.Items
                .Select(item => new TimestampLayout(item.Id.Value, item.Length))
                .ToList(),
            FocusLayouts = lanes.Concat(backgroundLanes)
                .SelectMany(lane => lane.Focuses.Items.Select(focus =>
                    new FocusLayout(focus.Id.Value, lane.Id.Value, focus.Start, focus.Length)))
                .ToList(),
            ConnectorLayouts = focuses
                .SelectMany(focus => focus.Outgoing.Items)
                .Select(connection => new ConnectorLayout(
                    connection.Id.Value,
                    connection.FromId.Value,
                    connection.ToId.Value))
                .ToList(),
            TimelineEntryIds = entry.TimelineManager.Entries
                .Where(item => !string.IsNullOrWhiteSpace(item.CustomTitle))
                .Select(item => item.Id.Value)
                .ToList(),
        };
    }

    /// <summary>
    /// All five manifests go through this helper with the same CanonicalJson.Options, so every
    /// document gets identical serializer settings.
    /// </summary>
    private static string Serialize<T>(T dto) => System.Text.Json.JsonSerializer.Serialize(dto, CanonicalJson.Options);
}
