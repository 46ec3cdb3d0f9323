/*
 * Permanently deletes selected recycle-bin entries as one grouped, non-undoable command, first
 * queuing scrub commands for the references those entries leave in workspaces, the library,
 * registries, the map, the corkboard and undo captures. ResolvePurgeIds widens the caller's ids so
 * that folders, their contents, their placement receipts and linked tag types are purged together.
 * ResolveLogicalItems flattens that selection into the items it holds, and both the preview
 * methods and PopulateCommands work from that flattened list. ValidateAdmission blocks purging a
 * tag type while dependent tags or folders remain live, recycled or captured. The workspaces,
 * library, registries and bin are reached through resolver delegates each time they are needed,
 * and the shadow copy runs against a shallow clone of the bin with scrubbing switched off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags;
using TagManager = Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Tags;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Project;
using Elvoro.Commands.AppDomain.Shared;
using Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.FocusLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.CommandCore.Contiguous.Identity;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;


namespace Elvoro.Commands.AppDomain.Recycle.Library;

/// <summary>
/// The constructor takes resolver delegates rather than instances, so each read sees whatever
/// object the resolver returns at that moment. The map, the corkboard and undo captures are
/// optional, and scrubbing or counting skips them when they are absent.
/// </summary>
public class CascadePurgeRecyclablesCommand(Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
        Func<LibraryManager> resolveLibrary,
        Func<MetricRegistry> resolveMetricRegistry,
        Func<RecycleBin> resolveRecycle,
        IReadOnlyList<Guid> ids,
        Func<MapManager?>? resolveMap = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null,
        Func<CorkboardManager?>? resolveCorkboard = null)
    : GroupCommand
{
    /// <summary>
    /// Stays true for the public constructor; only the private constructor used by
    /// CreateShadowCommand can turn scrubbing off.
    /// </summary>
    private readonly bool _scrubReferences = true;

    public override bool IsUndoable => false;
    /// <summary>
    /// Counts selected bin entries that are not placement receipts, so a purged folder and its
    /// receipt count as one. The counters below are set only inside PopulateCommands, and they stay
    /// 0 when scrubbing is off.
    /// </summary>
    public int PurgedItemCount { get; private set; }
    /// <summary>
    /// Sum of the workspace placements, the potential links and the counts from each reference
    /// scrub; annotations are reported separately in RemovedAnnotationCount.
    /// </summary>
    public int RemovedStructuralReferenceCount { get; private set; }
    public int RemovedWorkspacePlacementCount { get; private set; }
    public int RemovedPotentialLinkCount { get; private set; }
    public int RemovedAnnotationCount { get; private set; }

    /// <summary>
    /// Runs the same expansion and image-asset count as PopulateCommands but builds no commands, so
    /// a caller can show the impact before purging.
    /// </summary>
    public int PreviewImageAssetUseCount()
    {
        var recycle = resolveRecycle();
        var imageAssets = ResolveLogicalItems(recycle).OfType<ImageAsset>()
            .Select(asset => asset.Id)
            .ToList();
        // Skips the scrub count entirely when no image assets are selected, returning 0 without
        // resolving the library.
        return imageAssets.Count == 0
            ? 0
            : ImageAssetReferenceScrub.CountReferences(resolveLibrary(), imageAssets, recycle, resolveMap?.Invoke(), resolveCorkboard?.Invoke(), undoHistoryRegistry);
    }

    /// <summary>
    /// Counts the workspace scene placements whose scene data would be purged, summing GetAllScenes
    /// over each workspace.
    /// </summary>
    public int PreviewWorkspacePlacementCount()
    {
        var recycle = resolveRecycle();
        var sceneDataIds = ResolveLogicalItems(recycle).OfType<SceneData>()
            .Select(scene => scene.Id)
            .ToHashSet();
        return sceneDataIds.Count == 0
            ? 0
            : resolveWorkspaces().Sum(workspace => workspace.GetAllScenes()
                .Count(scene => sceneDataIds.Contains(scene.Scene.Data.Id)));
    }

    /// <summary>
    /// Counts potential links held by surviving scene data that point at purged scene data. Scenes
    /// that are being purged themselves are excluded, so links between two purged scenes add
    /// nothing.
    /// </summary>
    public int PreviewPotentialLinkCount()
    {
        var recycle = resolveRecycle();
        var purgedSceneDataIds = ResolveLogicalItems(recycle).OfType<SceneData>()
            .Select(scene => scene.Id)
            .ToHashSet();
        return purgedSceneDataIds.Count == 0
            ? 0
            : EnumerateSceneDataCustodians(
                    resolveLibrary(),
                    recycle,
                    undoHistoryRegistry)
                .Where(scene => !purgedSceneDataIds.Contains(scene.Id))
                .Sum(scene => scene.Potentials.Items.Count(link => purgedSceneDataIds.Contains(link.Data.Id)));
    }

    /// <summary>
    /// Used only by CreateShadowCommand, and chains to the primary constructor so that all
    /// resolvers stay identical.
    /// </summary>
    private CascadePurgeRecyclablesCommand(Func<IEnumerable<WorkspaceManager>> resolveWorkspaces,
            Func<LibraryManager> resolveLibrary,
            Func<MetricRegistry> resolveMetricRegistry,
            Func<RecycleBin> resolveRecycle,
            IReadOnlyList<Guid> ids,
            Func<MapManager?>? resolveMap,
            IUndoHistoryRegistry? undoHistoryRegistry,
            Func<CorkboardManager?>? resolveCorkboard,
            bool scrubReferences)
        : this(resolveWorkspaces,
            resolveLibrary,
            resolveMetricRegistry,
            resolveRecycle,
            ids,
            resolveMap,
            undoHistoryRegistry,
            resolveCorkboard)
    {
        _scrubReferences = scrubReferences;
    }

    protected override Command? CreateShadowCommand()
    {
        // The clone is taken once and captured, so the shadow command's final remove acts on the
        // copy rather than on the live bin; with scrubReferences false, that remove is the only
        // command it adds.
        var recycleClone = resolveRecycle().CloneShallow();
        return new CascadePurgeRecyclablesCommand(resolveWorkspaces,
            resolveLibrary,
            resolveMetricRegistry,
            () => recycleClone,
            ids,
            resolveMap,
            undoHistoryRegistry,
            resolveCorkboard,
            scrubReferences: false);
    }

    /// <summary>
    /// Only applies when a TagType itself is in the expanded selection. The blocking total adds
    /// three counts: entries inside the library's root tag folders of that type, recycled tags and
    /// folders of that type that are not in the selection, and undo-captured tags and folders of
    /// that type. The captured count leaves out the root folders themselves. For example, with 2
    /// tags in the live root, 0 recycled and 1 captured, the total is 3 and the exception reports
    /// 3.
    /// </summary>
    protected override void ValidateAdmission()
    {
        base.ValidateAdmission();

        var recycle = resolveRecycle();
        var idSet = ResolvePurgeIds(recycle).ToHashSet();
        var selectedItems = recycle.Items.Items.Where(item => idSet.Contains(item.Id)).ToList();
        var selectedTypes = selectedItems.OfType<TagType>().ToList();
        if (selectedTypes.Count == 0) return;

        var typeIds = selectedTypes.Select(type => type.Id).ToHashSet();
        var types = resolveLibrary().Tags.Items
            .Where(folder => typeIds.Contains(folder.Type.Id))
            .ToList();
        // Root folder ids are excluded from the captured folder count because PopulateCommands
        // removes those roots together with the type.
        var rootIds = types.Select(root => root.Id.Value).ToHashSet();
        // The root folders themselves are not counted, so a type whose root is empty passes as
        // long as nothing else refers to it.
        var liveEntries = types.Sum(root => root.Items.Items.Count);
        // Tags and folders already in the selection will be purged with the type, so they are not
        // counted as blockers.
        var selectedDependentIds = selectedItems
            .Where(item => item is BaseTag || item is TagManager.TagFolder)
            .Select(item => item.Id)
            .ToHashSet();
        var recycledEntries = recycle.Items.Items.Count(item =>
            (item is BaseTag tag && typeIds.Contains(tag.Type.Id)
             || item is TagManager.TagFolder folder && typeIds.Contains(folder.Type.Id))
            && !selectedDependentIds.Contains(item.Id));
        var capturedEntries = 0;
        if (undoHistoryRegistry is not null)
        {
            capturedEntries += undoHistoryRegistry.EnumerateCapturedInstances<BaseTag>()
                .Count(tag => typeIds.Contains(tag.Type.Id) && !selectedDependentIds.Contains(tag.Id.Value));
            capturedEntries += undoHistoryRegistry.EnumerateCapturedInstances<TagManager.TagFolder>().Count(folder =>
                typeIds.Contains(folder.Type.Id)
                && !selectedDependentIds.Contains(folder.Id.Value)
                && !rootIds.Contains(folder.Id.Value));
        }
        var register = liveEntries + recycledEntries + capturedEntries;
        if (register > 0)
            throw new HighLevelValidateException($"Cannot permanently delete tag type while {register} live, recycled, or captured tag/folder dependency entries remain.");
    }

    /// <summary>
    /// Expands the requested ids into a closed purge set. Each folder receipt whose folder is in
    /// the bin pulls in the folder, all nested folders and leaf items, and the receipt itself
    /// whenever any of those ids or the receipt id was requested. Example: with {tag T} requested,
    /// and the bin holding folder F (which contains T), a TagFolder receipt R for F whose
    /// OriginalParentId is Guid.Empty, and a TagType receipt RT keyed by F's type id, the result
    /// grows to {T, F, R, F's type id, RT}.
    /// </summary>
    private IReadOnlyList<Guid> ResolvePurgeIds(RecycleBin recycle)
    {
        var requestedIds = ids.ToHashSet();
        var live = recycle.Items.Items;
        // An array of TagFolder receipts, walked in order; ids added while handling one receipt
        // are visible to the receipts handled after it.
        var receiptsById = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagFolder)
            .ToArray();
        var foldersById = live.OfType<TagManager.TagFolder>()
            .ToDictionary(folder => folder.Id.Value);
        // TagType receipts keyed by their ItemId; ToDictionary throws if two such receipts share
        // an ItemId, and the same holds for the folder dictionaries built from Id.Value.
        var tagFolderReceiptsById = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.TagType)
            .ToDictionary(receipt => receipt.ItemId);
        foreach (var receipt in receiptsById)
        {
            // Receipts whose folder is no longer in the bin are skipped.
            if (!foldersById.TryGetValue(receipt.ItemId, out var folder)) continue;
            var ownedIds = new HashSet<Guid> { folder.Id.Value };
            ownedIds.UnionWith(folder.GetAllOfType<TagManager.TagFolder>()
                .Select(nested => nested.Id.Value));
            ownedIds.UnionWith(folder.GetAllOfType<BaseTag>().Select(tag => tag.Id.Value));
            RecycledPlacementReceipt? typeReceipt = null;
            // The type link applies only when OriginalParentId equals Guid.Empty and a TagType
            // receipt exists for the folder's type id. The link works both ways: requesting the
            // type or its receipt pulls in the folder, and pulling in the folder adds the type and
            // its receipt.
            var hasUniqueTypeReceipt = receipt.OriginalParentId == Guid.Empty
                && tagFolderReceiptsById.TryGetValue(folder.Type.Id.Value, out typeReceipt);
            if (requestedIds.Overlaps(ownedIds)
                || requestedIds.Contains(receipt.Id)
                || hasUniqueTypeReceipt
                && (requestedIds.Contains(folder.Type.Id.Value)
                    || requestedIds.Contains(typeReceipt!.Id)))
            {
                requestedIds.Add(folder.Id.Value);
                requestedIds.UnionWith(ownedIds);
                requestedIds.Add(receipt.Id);
                if (hasUniqueTypeReceipt)
                {
                    requestedIds.Add(folder.Type.Id.Value);
                    requestedIds.Add(typeReceipt!.Id);
                }
            }
        }

        // Background note folders follow the same folder-plus-contents-plus-receipt rule as tag
        // folders, but have no type link.
        var notes = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.BackgroundNoteFolder)
            .ToArray();
        var foldersByNoteId = live.OfType<BackgroundNoteFolder>()
            .ToDictionary(folder => folder.Id.Value);
        foreach (var receipt in notes)
        {
            if (!foldersByNoteId.TryGetValue(receipt.ItemId, out var folder)) continue;
            var ownedIds = new HashSet<Guid> { folder.Id.Value };
            ownedIds.UnionWith(folder.GetAllOfType<BackgroundNoteFolder>().Select(nested => nested.Id.Value));
            ownedIds.UnionWith(folder.GetAllOfType<BackgroundNote>().Select(note => note.Id.Value));
            if (requestedIds.Overlaps(ownedIds) || requestedIds.Contains(receipt.Id))
            {
                requestedIds.UnionWith(ownedIds);
                requestedIds.Add(receipt.Id);
            }
        }

        // Asset folders expand the same way, covering nested asset folders and image assets.
        var assets = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.AssetFolder)
            .ToArray();
        var foldersByAssetId = live.OfType<AssetFolder>()
            .ToDictionary(folder => folder.Id.Value);
        foreach (var receipt in assets)
        {
            if (!foldersByAssetId.TryGetValue(receipt.ItemId, out var folder)) continue;
            var ownedIds = new HashSet<Guid> { folder.Id.Value };
            ownedIds.UnionWith(folder.GetAllOfType<AssetFolder>().Select(nested => nested.Id.Value));
            ownedIds.UnionWith(folder.GetAllOfType<ImageAsset>().Select(asset => asset.Id.Value));
            if (requestedIds.Overlaps(ownedIds) || requestedIds.Contains(receipt.Id))
            {
                requestedIds.UnionWith(ownedIds);
                requestedIds.Add(receipt.Id);
            }
        }

        // Scene folders expand the same way, covering nested scene folders and scene data.
        var sceneFolders = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind == RecycledItemKind.SceneFolder)
            .ToArray();
        var foldersBySceneId = live.OfType<SceneFolder>()
            .ToDictionary(folder => folder.Id.Value);
        foreach (var receipt in sceneFolders)
        {
            if (!foldersBySceneId.TryGetValue(receipt.ItemId, out var folder)) continue;
            var ownedIds = new HashSet<Guid> { folder.Id.Value };
            ownedIds.UnionWith(folder.GetAllOfType<SceneFolder>().Select(nested => nested.Id.Value));
            ownedIds.UnionWith(folder.GetAllOfType<SceneData>().Select(scene => scene.Id.Value));
            if (requestedIds.Overlaps(ownedIds) || requestedIds.Contains(receipt.Id))
            {
                requestedIds.UnionWith(ownedIds);
                requestedIds.Add(receipt.Id);
            }
        }

        // Final sweep: a receipt of any listed kind joins the set once its item is selected,
        // including items pulled in by the folder passes above. This keeps a purged item from
        // leaving its receipt stranded in the bin.
        var nestedIds = live.OfType<RecycledPlacementReceipt>()
            .Where(receipt => receipt.Kind is RecycledItemKind.TagFolder or RecycledItemKind.SceneFolder
                or RecycledItemKind.BackgroundNote or RecycledItemKind.TagType or RecycledItemKind.Tag
                or RecycledItemKind.AssetFolder or RecycledItemKind.ImageAsset)
            .Where(receipt => requestedIds.Contains(receipt.ItemId))
            .Select(receipt => receipt.Id)
            .ToArray();
        requestedIds.UnionWith(nestedIds);
        // The list comes from a HashSet, so its order is not meaningful.
        return requestedIds.ToList();
    }

    /// <summary>
    /// Returns the selected bin entries plus the items nested in selected library-definition, asset
    /// and scene folders. DistinctBy keeps the first occurrence, so a root entry wins over the same
    /// id found inside a folder.
    /// </summary>
    private IReadOnlyList<IRecyclable> ResolveLogicalItems(RecycleBin recycle)
    {
        var selectedIds = ResolvePurgeIds(recycle).ToHashSet();
        var root = recycle.Items.Items.Where(item => selectedIds.Contains(item.Id)).ToList();
        return root.Concat(root.OfType<LibraryDefinitionFolder>()
                .SelectMany(folder => folder.GetAllItems().OfType<IRecyclable>()))
            .Concat(root.OfType<AssetFolder>().SelectMany(folder => folder.GetAllItems().OfType<IRecyclable>()))
            .Concat(root.OfType<SceneFolder>().SelectMany(folder => folder.GetAllItems().OfType<IRecyclable>()))
            .DistinctBy(item => item.Id)
            .ToList();
    }

    /// <summary>
    /// Command order matters. The reference scrubs come first, then potential-link and placement
    /// removals, then tag-type root folders and registry entries, and the bin removal is added
    /// last. Counts are taken from the state at population time, before any of the added commands
    /// runs.
    /// </summary>
    protected override void PopulateCommands()
    {
        var recycle = resolveRecycle();
        var rootIds = ResolvePurgeIds(recycle);
        var idSet = rootIds.ToHashSet();
        var definitionsToPurge = recycle.Items.Items.Where(item => idSet.Contains(item.Id)).ToList();
        // Receipts are in both lists; they simply match none of the typed filters below.
        var logicalItems = ResolveLogicalItems(recycle);
        PurgedItemCount = definitionsToPurge.Count(item => item is not RecycledPlacementReceipt);
        // Without scrubbing, only the resolved bin ids are removed.
        var recyclableIds = rootIds;

        if (_scrubReferences)
        {
            var workspaces = resolveWorkspaces().ToList();
            var library = resolveLibrary();
            var map = resolveMap?.Invoke();
            var tagIds = logicalItems.OfType<BaseTag>().Select(tag => tag.Id).ToList();
            var backgroundNoteIds = logicalItems.OfType<BackgroundNote>().Select(note => note.Id).ToList();
            var markers = logicalItems.OfType<Marker>().ToList();
            var metrics = logicalItems.OfType<MetricKey>().ToList();
            var outcomeIds = logicalItems.OfType<Outcome>().Select(outcome => outcome.Id).ToList();
            var traitKeyIds = logicalItems.OfType<TraitKey>().Select(key => key.Id).ToList();
            var imageAssetIds = logicalItems.OfType<ImageAsset>().Select(asset => asset.Id).ToList();
            var sceneDataIds = logicalItems.OfType<SceneData>().Select(scene => scene.Id).ToHashSet();
            var metricRegistry = resolveMetricRegistry();
            // Pairs each surviving scene data from the library, the bin and the undo captures with
            // the ids of its potential links that point at purged scene data, and keeps only the
            // pairs that have at least one link.
            var sceneRemovals = EnumerateSceneDataCustodians(
                    library,
                    recycle,
                    undoHistoryRegistry)
                .Where(scene => !sceneDataIds.Contains(scene.Id))
                .Select(scene => (Scene: scene,
                    LinkIds: scene.Potentials.Items
                        .Where(link => sceneDataIds.Contains(link.Data.Id))
                        .Select(link => link.Id.Value)
                        .ToList()))
                .Where(removal => removal.LinkIds.Count > 0)
                .ToList();
            RemovedPotentialLinkCount = sceneRemovals.Sum(removal => removal.LinkIds.Count);
            // Focuses are deduplicated by Id, so a focus reached from more than one workspace gets
            // a single RemoveSceneCommand.
            var focusRemovals = workspaces
                .SelectMany(workspace => workspace.GetAllFocusesIncludingBackground())
                .DistinctBy(focus => focus.Id)
                .Select(focus => (Focus: focus,
                    SceneIds: focus.Scenes.Items
                        .Where(scene => sceneDataIds.Contains(scene.Scene.Data.Id))
                        .Select(scene => scene.Id)
                        .ToList()))
                .Where(removal => removal.SceneIds.Count > 0)
                .ToList();
            RemovedWorkspacePlacementCount = focusRemovals.Sum(removal => removal.SceneIds.Count);
            RemovedAnnotationCount = AnnotationReferenceScrub.CountReferences(
                workspaces, library, tagIds, backgroundNoteIds, recycle, undoHistoryRegistry);
            RemovedStructuralReferenceCount = RemovedWorkspacePlacementCount
                + RemovedPotentialLinkCount
                + WorkspaceTagReferenceScrub.CountReferences(
                    workspaces, library, map, tagIds, recycle, undoHistoryRegistry)
                + markers.Sum(marker => WorkspaceMarkerReferenceScrub.CountReferences(
                    workspaces, marker.Id, recycle, undoHistoryRegistry))
                + metrics.Sum(key => WorkspaceMetricValueScrub.CountReferences(
                    metricRegistry, workspaces, key.Id, recycle, undoHistoryRegistry))
                + BackgroundNoteReferenceScrub.CountReferences(
                    workspaces, library, backgroundNoteIds, recycle, undoHistoryRegistry)
                + WorkspaceOutcomeReferenceScrub.CountReferences(
                    workspaces, outcomeIds, recycle, undoHistoryRegistry)
                + LibraryTraitKeyReferenceScrub.CountReferences(
                    library, traitKeyIds, recycle)
                + ImageAssetReferenceScrub.CountReferences(
                    library, imageAssetIds, recycle, map, resolveCorkboard?.Invoke(), undoHistoryRegistry);

            // The annotation scrub runs even when both id lists are empty. The scrubs below are
            // added only when their list is non-empty, and markers and metrics are scrubbed one
            // key at a time.
            foreach (var cascade in AnnotationReferenceScrub.BuildScrubCommands(
                workspaces, library, tagIds, backgroundNoteIds, recycle, undoHistoryRegistry))
                AddCommand(cascade);

            if (tagIds.Count > 0)
                foreach (var cascade in WorkspaceTagReferenceScrub.BuildScrubCommands(
                    workspaces, library, map, tagIds, recycle, undoHistoryRegistry))
                    AddCommand(cascade);
            foreach (var marker in markers)
                foreach (var cascade in WorkspaceMarkerReferenceScrub.BuildScrubCommands(
                    workspaces, marker.Id, recycle, undoHistoryRegistry))
                    AddCommand(cascade);
            foreach (var key in metrics)
                foreach (var cascade in WorkspaceMetricValueScrub.BuildScrubCommands(
                    metricRegistry, workspaces, key.Id, recycle, undoHistoryRegistry))
                    AddCommand(cascade);
            if (backgroundNoteIds.Count > 0)
                foreach (var cascade in BackgroundNoteReferenceScrub.BuildScrubCommands(
                    workspaces, library, backgroundNoteIds, recycle, undoHistoryRegistry))
                    AddCommand(cascade);
            if (outcomeIds.Count > 0)
                foreach (var cascade in WorkspaceOutcomeReferenceScrub.BuildScrubCommands(
                    workspaces, outcomeIds, recycle, undoHistoryRegistry))
                    AddCommand(cascade);
            if (traitKeyIds.Count > 0)
                foreach (var cascade in LibraryTraitKeyReferenceScrub.BuildScrubCommands(
                    library, traitKeyIds, recycle))
                    AddCommand(cascade);
            if (imageAssetIds.Count > 0)
                foreach (var cascade in ImageAssetReferenceScrub.BuildScrubCommands(
                    library, imageAssetIds, recycle, map, resolveCorkboard?.Invoke(), undoHistoryRegistry))
                    AddCommand(cascade);

            // Each removal command captures one scene, so it edits that scene's Potentials
            // collection and not a freshly resolved one.
            foreach (var set in sceneRemovals)
            {
                var scene = set.Scene;
                var linkIds = set.LinkIds;
                AddCommand(new IdentityRemoveCommand<PotentialScene>(() => scene.Potentials, linkIds));
            }

            foreach (var set in focusRemovals)
            {
                var focus = set.Focus;
                var sceneIds = set.SceneIds;
                AddCommand(new RemoveSceneCommand(() => focus, sceneIds));
            }

            // Root tag folders for purged types are found through the library resolved here, but
            // the command resolves the library again when it executes.
            var tagTypeIds = logicalItems.OfType<TagType>().Select(type => type.Id).ToHashSet();
            var typeRootIds = library.Tags.Items
                .Where(folder => tagTypeIds.Contains(folder.Type.Id))
                .Select(folder => folder.Id.Value)
                .ToList();
            if (typeRootIds.Count > 0)
                AddCommand(new IdentityRemoveCommand<TagManager.TagFolder>(() => resolveLibrary().Tags, typeRootIds));

            // Registry removals are queued only for keys that still exist in their registry at
            // population time. Each removal also receives the bin resolver.
            foreach (var key in metrics.Where(key => metricRegistry.Keys.Exists(key.Id.Value)))
                AddCommand(new RemoveMetricCommand(resolveMetricRegistry, resolveRecycle, key.Id));
            foreach (var marker in markers.Where(marker => library.MarkerRegistry.Keys.Exists(marker.Id.Value)))
                AddCommand(new RemoveMarkerCommand(() => resolveLibrary().MarkerRegistry, resolveRecycle, marker.Id));
            foreach (var outcomeId in outcomeIds.Where(outcomeId => library.OutcomeRegistry.Keys.Exists(outcomeId.Value)))
                AddCommand(new RemoveOutcomeCommand(() => resolveLibrary().OutcomeRegistry, resolveRecycle, outcomeId));

            // Metric, marker and outcome ids found inside purged folders are added so the final
            // remove also drops them from the bin. Distinct avoids listing an id twice when it was
            // already a root id.
            recyclableIds = rootIds.Concat(metrics.Select(key => key.Id.Value))
                .Concat(markers.Select(marker => marker.Id.Value))
                .Concat(outcomeIds.Select(outcomeId => outcomeId.Value))
                .Distinct()
                .ToList();
        }

        // The bin is resolved again at execution time, so the shadow command targets its clone.
        AddCommand(new IdentityRemoveCommand<IRecyclable>(() => resolveRecycle().Items, recyclableIds));
    }

    /// <summary>
    /// Collects scene data from the story, off-screen and potential positions in the library, from
    /// the bin, and from undo captures. DistinctBy keeps the first copy, so the live instance wins
    /// over a recycled or captured instance with the same id.
    /// </summary>
    private static IEnumerable<SceneData> EnumerateSceneDataCustodians(LibraryManager library,
        RecycleBin recycle,
        IUndoHistoryRegistry? undoHistoryRegistry)
    {
        var live = library.StoryScenePosition.GetAllOfType<SceneData>()
            .Concat(library.OffScreenScenePosition.GetAllOfType<SceneData>())
            .Concat(library.PotentialScenePosition.GetAllOfType<SceneData>());
        var recycled = RecycledSceneDataScan.AllSceneData(recycle);
        // Without an undo registry, the captured part is an empty array.
        var captured = undoHistoryRegistry?.EnumerateCapturedInstances<SceneData>()
            ?? Array.Empty<SceneData>();
        return live.Concat(recycled).Concat(captured).DistinctBy(scene => scene.Id);
    }
}
