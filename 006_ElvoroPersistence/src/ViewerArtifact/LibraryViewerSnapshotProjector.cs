/*
 * Builds the viewer's read-only snapshot of the Library from a LibraryManager. The snapshot holds
 * a flat list of nodes that encode each folder tree through parent ids and sibling order, plus tag
 * types, per-tag detail rows, background note bodies, marker icons and the trait key taxonomy.
 * Project is the only entry point: it walks each category's tree recursively, appends to shared
 * lists, and then freezes those lists into arrays. Tags must be projected first, because the tag
 * list they fill feeds TagReadFactsProjector and the per-tag detail pass. The publish scope
 * decides which categories, texts, annotations and image ids are included, and a final pass strips
 * image assets from the finished nodes.
 */
namespace Elvoro.Persistence.ViewerArtifact;

using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Trees;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Projects complete Library folder and identity structure from LibraryManager.
/// </summary>
internal static class LibraryViewerSnapshotProjector
{
    /// <summary>
    /// These are the fixed display names of the three scene root nodes, which ProjectScenes emits
    /// in this order with sibling orders 0, 1 and 2.
    /// </summary>
    private const string OnScreenRootName = "On-screen";
    private const string OffScreenRootName = "Off-screen";
    private const string PotentialsRootName = "Potentials";

    /// <summary>
    /// Builds the snapshot in a fixed order: tags, optional metrics, markers, optional outcomes,
    /// scenes, optional background notes, and then per-tag details. Both libraryManager and scope
    /// are required; map may be null and is only handed on to TagReadFactsProjector.
    /// </summary>
    internal static LibraryViewerSnapshot Project(
        LibraryManager libraryManager,
        MapManager? map,
        ViewerPublishScope scope)
    {
        ArgumentNullException.ThrowIfNull(libraryManager);
        ArgumentNullException.ThrowIfNull(scope);

        // Each of these three flags gates two things: whether a category is projected, and,
        // further down, whether that category is listed in the snapshot at all.
        var includesMetrics = scope.Includes(ViewerSectionKind.Metrics);
        var includesOutcomes = scope.Includes(ViewerSectionKind.Consequences);
        var includesBackgroundNotes = scope.Includes(ViewerSectionKind.BackgroundNotes);
        var nodes = new List<ViewerLibraryNode>();
        var tags = new List<BaseTag>();
        var tagTypes = new List<ViewerLibraryTagType>();
        var markerIcons = new List<ViewerMarkerIcon>();

        // This must run before the facts projector, because it is the only step that fills tags. A
        // tag not reached in the Tags tree gets no detail, article or reference rows.
        ProjectTags(libraryManager, nodes, tags, tagTypes);
        if (includesMetrics)
            ProjectMetrics(libraryManager, nodes);
        // Markers and their icons are projected whatever the scope. Only metrics, outcomes and
        // background notes depend on it.
        ProjectMarkers(libraryManager, nodes, markerIcons);
        if (includesOutcomes)
            ProjectOutcomes(libraryManager, nodes);
        // The scene pass appends the three scene roots and their contents. It returns the id of
        // the Potentials root, which the snapshot stores as its scene root id.
        var sceneRootId = ProjectScenes(libraryManager, nodes);
        var backgroundNoteBodies = new List<ViewerBackgroundNoteBody>();
        if (includesBackgroundNotes)
            ProjectBackgroundNoteItems(libraryManager.BackgroundNoteRoot, null, nodes, backgroundNoteBodies, scope);

        var tagDetails = new List<ViewerTagDetail>();
        var tagArticleBlocks = new List<ViewerTagArticleBlock>();
        var tagInitialRelationships = new List<ViewerTagInitialRelationship>();
        var tagReferences = new List<ViewerTagReference>();
        var tagBreadcrumbs = new List<ViewerTagBreadcrumb>();
        var tagContained = new List<ViewerTagContained>();
        var tagSceneEntries = new List<ViewerTagSceneEntry>();
        var tagSceneBeats = new List<ViewerTagSceneBeat>();
        // Read facts are computed in one pass over every collected tag, with no recycle bin.
        // ProjectTagDetails then looks each tag up by id, so every tag in the list needs an entry
        // in this dictionary.
        var factsById = new TagReadFactsProjector(libraryManager, recycleBin: null, map).Project(tags);
        ProjectTagDetails(
            libraryManager,
            tags,
            factsById,
            scope,
            tagDetails,
            tagArticleBlocks,
            tagInitialRelationships,
            tagReferences,
            tagBreadcrumbs,
            tagContained,
            tagSceneEntries,
            tagSceneBeats);
        var (traitKeyFolders, traitKeyPlacements) = ProjectTraitKeyTaxonomy(libraryManager);

        // Categories whose content was skipped are removed from the category list too, so a
        // skipped category is not listed at all. Only Metrics, Outcomes and Background notes can
        // be removed here; Tags, Markers and Scenes always stay.
        var excludedLibraryCategoryIds = new HashSet<Guid>();
        if (!includesMetrics)
            excludedLibraryCategoryIds.Add(ViewerArtifactContract.MetricsLibraryCategoryId);
        if (!includesOutcomes)
            excludedLibraryCategoryIds.Add(ViewerArtifactContract.OutcomesLibraryCategoryId);
        if (!includesBackgroundNotes)
            excludedLibraryCategoryIds.Add(ViewerArtifactContract.BackgroundNotesLibraryCategoryId);

        // When images are out of scope, asset ids are cleared only after all nodes exist, because
        // WithAuthoredIcon may have copied folder assets into them. Glyph, weight and color are
        // kept. Image ids for tag details and note bodies were already filtered when those rows
        // were created.
        if (!scope.Includes(ViewerSectionKind.Images))
        {
            for (var index = 0; index < nodes.Count; index++)
                nodes[index] = WithoutIconAsset(nodes[index]);
            for (var index = 0; index < tagTypes.Count; index++)
                tagTypes[index] = tagTypes[index] with { IconAssetId = null };
            for (var index = 0; index < markerIcons.Count; index++)
                markerIcons[index] = markerIcons[index] with { IconAssetId = null };
        }

        // Lists are copied to arrays in the order they were filled. Category order comes from
        // ViewerArtifactContract.LibraryCategories, minus the excluded ids.
        return new LibraryViewerSnapshot(
            ViewerArtifactContract.LibraryCategories
                .Where(category => !excludedLibraryCategoryIds.Contains(category.CategoryId))
                .ToArray(),
            nodes.ToArray(),
            tagTypes.ToArray(),
            tagDetails.ToArray(),
            tagArticleBlocks.ToArray(),
            tagInitialRelationships.ToArray(),
            tagReferences.ToArray(),
            tagBreadcrumbs.ToArray(),
            tagContained.ToArray(),
            tagSceneEntries.ToArray(),
            tagSceneBeats.ToArray(),
            backgroundNoteBodies.ToArray(),
            markerIcons.ToArray(),
            traitKeyFolders.ToArray(),
            traitKeyPlacements.ToArray(),
            sceneRootId);
    }

    /// <summary>
    /// Flattens the trait key tree into folder rows and key placement rows. It starts at TraitRoot
    /// with a null folder id, so top-level entries have no parent.
    /// </summary>
    private static (List<ViewerTraitKeyFolderNode> Folders, List<ViewerTraitKeyFolder> Placements) ProjectTraitKeyTaxonomy(
        LibraryManager libraryManager)
    {
        var folders = new List<ViewerTraitKeyFolderNode>();
        var placements = new List<ViewerTraitKeyFolder>();
        CollectTraitKeyItems(libraryManager.TraitRoot, null, folders, placements);
        return (folders, placements);
    }

    /// <summary>
    /// This is a depth-first walk: a child folder's row is added before its own contents, so a
    /// parent folder row always comes before its children in folders.
    /// </summary>
    private static void CollectTraitKeyItems(
        TraitKeyFolder folder,
        Guid? folderId,
        List<ViewerTraitKeyFolderNode> folders,
        List<ViewerTraitKeyFolder> placements)
    {
        // The ordinal advances for every item, including any that is neither a folder nor a key,
        // so ordinals are positions in the folder and may have gaps. For items [key A, folder B,
        // key C] the rows get 0, 1 and 2, and B's contents start again at 0.
        var ordinal = 0;
        foreach (var item in folder.Items.Items)
        {
            switch (item)
            {
                case TraitKeyFolder child:
                    folders.Add(new(child.Id.Value, child.Name, folderId, ordinal));
                    CollectTraitKeyItems(child, child.Id.Value, folders, placements);
                    break;
                case TraitKey key:
                    placements.Add(new(key.Id.Value, folderId, ordinal));
                    break;
            }
            ordinal++;
        }
    }

    /// <summary>
    /// Copies a folder's authored icon onto a node. If the folder has neither an authored icon nor
    /// an asset, the node is returned unchanged. Otherwise all four icon fields are overwritten
    /// from the folder, including any that are null there.
    /// </summary>
    private static ViewerLibraryNode WithAuthoredIcon(
        ViewerLibraryNode node,
        IFolderIconSource folder)
    {
        if (!folder.HasAuthoredIcon && folder.IconAssetId is null)
            return node;
        return node with
        {
            IconGlyph = folder.IconGlyph,
            IconWeight = folder.IconWeight,
            IconColorHex = folder.IconColorHex,
            IconAssetId = folder.IconAssetId,
        };
    }

    /// <summary>
    /// Returns the same instance when there is no asset to clear, and a copy with a null asset
    /// otherwise.
    /// </summary>
    private static ViewerLibraryNode WithoutIconAsset(ViewerLibraryNode node)
    {
        return node.IconAssetId is not null
            ? node with { IconAssetId = null }
            : node;
    }

    /// <summary>
    /// Each tag type folder in the Tags list becomes a root node ordered by its index. It also gets
    /// a tag type row, keyed by the type id, that points back at the folder node's id.
    /// </summary>
    private static void ProjectTags(
        LibraryManager libraryManager,
        List<ViewerLibraryNode> nodes,
        List<BaseTag> tags,
        List<ViewerLibraryTagType> tagTypes)
    {
        for (var typeIndex = 0; typeIndex < libraryManager.Tags.Items.Count; typeIndex++)
        {
            var tagFolder = libraryManager.Tags.Items[typeIndex];
            var tagType = tagFolder.Type;
            // Unlike nested tag folders, this node is not passed through WithAuthoredIcon. The tag
            // type row below carries the icon glyph, weight and asset.
            nodes.Add(new(
                tagFolder.Id.Value,
                ViewerArtifactContract.TagsLibraryCategoryId,
                null,
                typeIndex,
                ViewerLibraryNodeKind.TagType,
                tagType.Name,
                tagType.Color.BodyColor));
            tagTypes.Add(new(
                tagType.Id.Value,
                DefaultTagTypes.IconGlyphFor(tagType),
                tagType.IconWeight,
                tagType.IconAsset?.Id.Value,
                tagFolder.Id.Value));

            ProjectTagItems(tagFolder, tagFolder.Id.Value, nodes, tags);
        }
    }

    /// <summary>
    /// Walks a tag folder recursively. Sibling order is the item's index in the folder, so items of
    /// other types leave gaps. Nested folders take their type's color, and tags take their own
    /// color. Each tag is also appended to tags in depth-first order, which is the order in which
    /// its detail rows are later emitted.
    /// </summary>
    private static void ProjectTagItems(
        TagFolder folder,
        Guid parentNodeId,
        List<ViewerLibraryNode> nodes,
        List<BaseTag> tags)
    {
        for (var index = 0; index < folder.Items.Items.Count; index++)
        {
            switch (folder.Items.Items[index])
            {
                case TagFolder child:
                    nodes.Add(
                        WithAuthoredIcon(
                            new(
                                child.Id.Value,
                                ViewerArtifactContract.TagsLibraryCategoryId,
                                parentNodeId,
                                index,
                                ViewerLibraryNodeKind.TagFolder,
                                child.Name,
                                child.Type.Color.BodyColor),
                            child));
                    ProjectTagItems(child, child.Id.Value, nodes, tags);
                    break;
                case BaseTag tag:
                    tags.Add(tag);
                    nodes.Add(new(
                        tag.Id.Value,
                        ViewerArtifactContract.TagsLibraryCategoryId,
                        parentNodeId,
                        index,
                        ViewerLibraryNodeKind.Tag,
                        tag.Name,
                        tag.Color.BodyColor));
                    break;
            }
        }
    }

    /// <summary>
    /// Emits every per-tag row from the precomputed facts. Each row is tied to its tag by id and
    /// carries its own order within that tag, so each flat list can be regrouped by tag id and
    /// sorted by that order.
    /// </summary>
    private static void ProjectTagDetails(
        LibraryManager libraryManager,
        IReadOnlyList<BaseTag> tags,
        IReadOnlyDictionary<TagId, TagReadFacts> factsById,
        ViewerPublishScope scope,
        List<ViewerTagDetail> details,
        List<ViewerTagArticleBlock> articleBlocks,
        List<ViewerTagInitialRelationship> initialRelationships,
        List<ViewerTagReference> references,
        List<ViewerTagBreadcrumb> breadcrumbs,
        List<ViewerTagContained> contained,
        List<ViewerTagSceneEntry> sceneEntries,
        List<ViewerTagSceneBeat> sceneBeats)
    {
        // Article text, image ids and annotations are gated separately. Annotations are only
        // emitted inside article blocks, so they also need TagArticles to be in scope.
        var includesText = scope.Includes(ViewerSectionKind.TagArticles);
        var includesAssets = scope.Includes(ViewerSectionKind.Images);
        var includesAnnotations = scope.Includes(ViewerSectionKind.Annotations);
        foreach (var tag in tags)
        {
            // This lookup relies on the facts projector having produced an entry for every tag in
            // the list.
            var facts = factsById[tag.Id];
            // The POV flag is true only for CharacterTag instances whose PovSceneCount is above
            // zero. Icon and profile glyph, weight and color are always copied; only the asset ids
            // depend on the Images scope.
            details.Add(new(
                tag.Id.Value,
                tag.Type.Id.Value,
                tag is Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag && facts.PovSceneCount > 0,
                facts.IsThreadTag,
                includesAssets ? tag.Profile?.Id.Value : null,
                includesAssets ? tag.Icon?.Id.Value : null,
                includesAssets ? tag.Images.Items.Select(image => image.Id.Value).ToArray() : Array.Empty<Guid>(),
                tag.IconGlyph,
                tag.IconWeight,
                tag.IconColorHex,
                tag.IsImportant,
                tag.ProfileGlyph,
                tag.ProfileWeight,
                tag.ProfileColorHex));

            if (includesText)
            {
                // Block order is the index in the facts list. The block kind is mapped by enum
                // name, so every domain kind needs a ViewerTagArticleBlockKind member with the
                // same name, or Enum.Parse throws.
                for (var blockIndex = 0; blockIndex < facts.ArticleBlocks.Count; blockIndex++)
                {
                    var block = facts.ArticleBlocks[blockIndex];
                    articleBlocks.Add(new(
                        tag.Id.Value,
                        blockIndex,
                        Enum.Parse<ViewerTagArticleBlockKind>(block.Kind.ToString()),
                        block.Text,
                        block.Depth,
                        SceneViewerSnapshotProjector.ToViewerRuns(block.Runs),
                        includesAnnotations
                            ? block.Annotations.Select(annotation => new ViewerTextAnnotation(annotation.TagId.Value, annotation.Start, annotation.Length, null)).ToArray()
                            : Array.Empty<ViewerTextAnnotation>(),
                        includesAssets
                            ? block.Images.Select(image => image.Id.Value).ToArray()
                            : Array.Empty<Guid>()));
                }
            }

            // Backlinks are stored as Backlink references with group 0 and no label. Their
            // position in the backlink list is the entry order.
            for (var backlinkIndex = 0; backlinkIndex < facts.Backlinks.Count; backlinkIndex++)
            {
                references.Add(new(
                    tag.Id.Value,
                    facts.Backlinks[backlinkIndex].TagId.Value,
                    ViewerTagReferenceKind.Backlink,
                    null,
                    0,
                    backlinkIndex,
                    default));
            }

            // Each initial relationship row links this tag to the relationship's target tag and
            // keeps its score and position.
            for (var relationshipIndex = 0; relationshipIndex < facts.InitialRelationships.Count; relationshipIndex++)
            {
                var relationship = facts.InitialRelationships[relationshipIndex];
                initialRelationships.Add(new(tag.Id.Value, relationship.Target.TagId.Value, relationship.Score, relationshipIndex));
            }

            // Reverse relationships are flattened into references. The group index and label
            // identify the group, the entry index orders tags inside it, and the group's trait key
            // id is copied onto every entry. For example, two groups of 2 and 1 entries give rows
            // (0,0), (0,1) and (1,0).
            for (var groupIndex = 0; groupIndex < facts.ReverseRelationshipGroups.Count; groupIndex++)
            {
                var group = facts.ReverseRelationshipGroups[groupIndex];
                for (var entryIndex = 0; entryIndex < group.Entries.Count; entryIndex++)
                {
                    references.Add(new(
                        tag.Id.Value,
                        group.Entries[entryIndex].TagId.Value,
                        ViewerTagReferenceKind.ReverseRelationship,
                        group.Label,
                        groupIndex,
                        entryIndex,
                        group.TraitKeyId));
                }
            }

            // Breadcrumbs keep their path order, and the IsCurrent flag is copied for each entry.
            for (var breadcrumbIndex = 0; breadcrumbIndex < facts.ContainmentBreadcrumbs.Count; breadcrumbIndex++)
            {
                breadcrumbs.Add(new(
                    tag.Id.Value,
                    facts.ContainmentBreadcrumbs[breadcrumbIndex].TagId.Value,
                    breadcrumbIndex,
                    facts.ContainmentBreadcrumbs[breadcrumbIndex].IsCurrent));
            }

            // Each contained tag gets one row, ordered by its index in the facts list.
            for (var containedIndex = 0; containedIndex < facts.ContainedTags.Count; containedIndex++)
                contained.Add(new(tag.Id.Value, facts.ContainedTags[containedIndex].TagId.Value, containedIndex));

            // Appearances and progression entries share sceneEntries and sceneBeats and are told
            // apart by kind. Each index starts again at zero for every tag and every kind, and the
            // scene index is copied from the facts.
            for (var appearanceIndex = 0; appearanceIndex < facts.Appearances.Count; appearanceIndex++)
            {
                var appearance = facts.Appearances[appearanceIndex];
                sceneEntries.Add(new(
                    tag.Id.Value,
                    appearance.SceneId.Value,
                    ViewerTagSceneEntryKind.Appearance,
                    appearanceIndex,
                    appearance.SceneIndex));

                for (var beatIndex = 0; beatIndex < appearance.BeatTitles.Count; beatIndex++)
                {
                    // Appearance beats carry only a title; their role field is left null.
                    sceneBeats.Add(new(
                        tag.Id.Value,
                        appearance.SceneId.Value,
                        ViewerTagSceneEntryKind.Appearance,
                        beatIndex,
                        appearance.BeatTitles[beatIndex],
                        null));
                }
            }

            for (var progressionIndex = 0; progressionIndex < facts.Progression.Count; progressionIndex++)
            {
                var progression = facts.Progression[progressionIndex];
                sceneEntries.Add(new(
                    tag.Id.Value,
                    progression.SceneId.Value,
                    ViewerTagSceneEntryKind.Progression,
                    progressionIndex,
                    progression.SceneIndex));

                for (var beatIndex = 0; beatIndex < progression.RoleBeats.Count; beatIndex++)
                {
                    var beat = progression.RoleBeats[beatIndex];
                    // Progression beats also carry the thread role, mapped through
                    // ViewerThreadRoleProjector.
                    sceneBeats.Add(new(
                        tag.Id.Value,
                        progression.SceneId.Value,
                        ViewerTagSceneEntryKind.Progression,
                        beatIndex,
                        beat.BeatTitle,
                        ViewerThreadRoleProjector.Project(beat.Role)));
                }
            }
        }
    }

    /// <summary>
    /// Projects the metric folders and keys under MetricRoot. No marker icon list is passed, so
    /// this walk adds no icon rows.
    /// </summary>
    private static void ProjectMetrics(
        LibraryManager libraryManager,
        List<ViewerLibraryNode> nodes)
    {
        ProjectDefinitionItems(
            libraryManager.MetricRoot,
            null,
            ViewerArtifactContract.MetricsLibraryCategoryId,
            ViewerLibraryNodeKind.MetricFolder,
            nodes);
    }

    /// <summary>
    /// This is the only call that passes markerIcons, so marker icon rows come only from the marker
    /// tree.
    /// </summary>
    private static void ProjectMarkers(
        LibraryManager libraryManager,
        List<ViewerLibraryNode> nodes,
        List<ViewerMarkerIcon> markerIcons)
    {
        ProjectDefinitionItems(
            libraryManager.MarkerRoot,
            null,
            ViewerArtifactContract.MarkersLibraryCategoryId,
            ViewerLibraryNodeKind.MarkerFolder,
            nodes,
            markerIcons);
    }

    private static void ProjectOutcomes(
        LibraryManager libraryManager,
        List<ViewerLibraryNode> nodes)
    {
        ProjectDefinitionItems(
            libraryManager.OutcomeRoot,
            null,
            ViewerArtifactContract.OutcomesLibraryCategoryId,
            ViewerLibraryNodeKind.OutcomeFolder,
            nodes);
    }

    /// <summary>
    /// Shared recursive walk for the metric, marker and outcome trees. Folders get the given folder
    /// kind, an empty color and any authored icon, and the whole subtree keeps the same category
    /// id. Every non-folder item goes to ProjectDefinition, which throws for any type it does not
    /// map.
    /// </summary>
    private static void ProjectDefinitionItems(
        LibraryDefinitionFolder folder,
        Guid? parentNodeId,
        Guid categoryId,
        ViewerLibraryNodeKind folderKind,
        List<ViewerLibraryNode> nodes,
        List<ViewerMarkerIcon>? markerIcons = null)
    {
        for (var index = 0; index < folder.Items.Items.Count; index++)
        {
            switch (folder.Items.Items[index])
            {
                case LibraryDefinitionFolder child:
                    nodes.Add(
                        WithAuthoredIcon(
                            new(
                                child.Id.Value,
                                categoryId,
                                parentNodeId,
                                index,
                                folderKind,
                                child.Name,
                                string.Empty),
                            child));
                    ProjectDefinitionItems(child, child.Id.Value, categoryId, folderKind, nodes, markerIcons);
                    break;

                default:
                    nodes.Add(
                        ProjectDefinition(
                            folder.Items.Items[index],
                            categoryId,
                            parentNodeId,
                            index));
                    // Icon rows are added only when the caller supplied a list, so the metric and
                    // outcome walks never add any.
                    if (folder.Items.Items[index] is Marker marker && markerIcons is not null)
                    {
                        markerIcons.Add(ProjectMarkerIcon(marker));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Maps one definition to a leaf node that uses the definition's own color; only outcomes set
    /// IsTerminal. Any other definition type raises InvalidOperationException naming that type, and
    /// the exception propagates out of Project.
    /// </summary>
    private static ViewerLibraryNode ProjectDefinition(
        ILibraryDefinitionExplore definition,
        Guid categoryId,
        Guid? parentNodeId,
        int order)
    {
        return definition switch
        {
            MetricKey metric => new(
                metric.Id.Value,
                categoryId,
                parentNodeId,
                order,
                ViewerLibraryNodeKind.Metric,
                metric.Name,
                metric.ColorHex),
            Marker marker => new(
                marker.Id.Value,
                categoryId,
                parentNodeId,
                order,
                ViewerLibraryNodeKind.Marker,
                marker.Name,
                marker.ColorHex),
            Outcome outcome => new(
                outcome.Id.Value,
                categoryId,
                parentNodeId,
                order,
                ViewerLibraryNodeKind.Outcome,
                outcome.Name,
                outcome.ColorHex,
                IsTerminal: outcome.IsTerminal),
            _ => throw new InvalidOperationException(
                $"Unsupported Library definition item type '{definition.GetType().Name}'."),
        };
    }

    /// <summary>
    /// Glyph and effective color are resolved through MarkerIconResolution rather than read
    /// straight from the marker. Weight and asset id are copied as they are.
    /// </summary>
    private static ViewerMarkerIcon ProjectMarkerIcon(Marker marker)
    {
        return new ViewerMarkerIcon(
            marker.Id.Value,
            MarkerIconResolution.Glyph(marker),
            marker.IconWeight,
            MarkerIconResolution.EffectiveColorHex(marker),
            marker.IconAsset?.Id.Value);
    }

    /// <summary>
    /// The three roots become top-level scene folder nodes in the fixed order On-screen,
    /// Off-screen, Potentials. The returned id is always that of the Potentials root.
    /// </summary>
    private static Guid ProjectScenes(
        LibraryManager libraryManager,
        List<ViewerLibraryNode> nodes)
    {
        ProjectSceneRoot(libraryManager.StoryScenePosition, OnScreenRootName, 0, nodes);
        ProjectSceneRoot(libraryManager.OffScreenScenePosition, OffScreenRootName, 1, nodes);
        ProjectSceneRoot(libraryManager.PotentialScenePosition, PotentialsRootName, 2, nodes);

        return libraryManager.PotentialScenePosition.Id.Value;
    }

    private static void ProjectSceneRoot(
        SceneFolder root,
        string name,
        int order,
        List<ViewerLibraryNode> nodes)
    {
        // The root node uses the fixed display name and an empty color, and it gets no authored
        // icon.
        nodes.Add(new(
            root.Id.Value,
            ViewerArtifactContract.ScenesLibraryCategoryId,
            null,
            order,
            ViewerLibraryNodeKind.SceneFolder,
            name,
            string.Empty));

        // The root is skipped below whenever the traversal yields it as a folder visit, because
        // its node was already added. A visit with no parent falls back to the root as its parent.
        foreach (var visit in SceneTreeTraversal.Traverse(root))
        {
            if (visit.IsFolder)
            {
                if (!ReferenceEquals(visit.Folder!, root))
                {
                    nodes.Add(WithAuthoredIcon(
                        new ViewerLibraryNode(
                            visit.Folder!.Id.Value,
                            ViewerArtifactContract.ScenesLibraryCategoryId,
                            (visit.Parent ?? root).Id.Value,
                            visit.Index,
                            ViewerLibraryNodeKind.SceneFolder,
                            visit.Folder.Name,
                            string.Empty),
                        visit.Folder));
                }

                continue;
            }

            // A visit that is neither a folder nor carries a scene adds nothing.
            if (visit.Scene is { } scene)
            {
                ProjectScene(scene, (visit.Parent ?? root).Id.Value, visit.Index, nodes);
            }
        }
    }

    /// <summary>
    /// Scene nodes are emitted with an empty name and color; only id, parent and order are set
    /// here.
    /// </summary>
    private static void ProjectScene(
        SceneData scene,
        Guid parentNodeId,
        int order,
        List<ViewerLibraryNode> nodes)
    {
        var sceneId = scene.Id.Value;
        nodes.Add(new(
            sceneId,
            ViewerArtifactContract.ScenesLibraryCategoryId,
            parentNodeId,
            order,
            ViewerLibraryNodeKind.Scene,
            string.Empty,
            string.Empty));
    }

    /// <summary>
    /// Works like the definition walk but for background notes. Folders recurse with their own id
    /// as parent, and notes also emit a body row. Items of other types are skipped but still use up
    /// an index.
    /// </summary>
    private static void ProjectBackgroundNoteItems(
        BackgroundNoteFolder folder,
        Guid? parentNodeId,
        List<ViewerLibraryNode> nodes,
        List<ViewerBackgroundNoteBody> backgroundNoteBodies,
        ViewerPublishScope scope)
    {
        for (var index = 0; index < folder.Items.Items.Count; index++)
        {
            switch (folder.Items.Items[index])
            {
                case BackgroundNoteFolder child:
                    nodes.Add(
                        WithAuthoredIcon(
                            new(
                                child.Id.Value,
                                ViewerArtifactContract.BackgroundNotesLibraryCategoryId,
                                parentNodeId,
                                index,
                                ViewerLibraryNodeKind.BackgroundNoteFolder,
                                child.Name,
                                string.Empty),
                            child));
                    ProjectBackgroundNoteItems(child, child.Id.Value, nodes, backgroundNoteBodies, scope);
                    break;

                case BackgroundNote note:
                    ProjectBackgroundNote(note, parentNodeId, index, nodes, backgroundNoteBodies, scope);
                    break;
            }
        }
    }

    /// <summary>
    /// Each note yields a node titled with the note's title and a body row with the same id, so
    /// node and body can be joined by id. Formatting runs are converted from the draft's format
    /// spans. Annotations and comments are projected with the scope passed on, and image ids are
    /// kept only when Images is in scope.
    /// </summary>
    private static void ProjectBackgroundNote(
        BackgroundNote note,
        Guid? parentNodeId,
        int order,
        List<ViewerLibraryNode> nodes,
        List<ViewerBackgroundNoteBody> backgroundNoteBodies,
        ViewerPublishScope scope)
    {
        var noteId = note.Id.Value;
        nodes.Add(new(
            noteId,
            ViewerArtifactContract.BackgroundNotesLibraryCategoryId,
            parentNodeId,
            order,
            ViewerLibraryNodeKind.BackgroundNote,
            note.Title,
            string.Empty));

        backgroundNoteBodies.Add(new(
            noteId,
            note.Draft.Text,
            SceneViewerSnapshotProjector.ToViewerRuns(FormatSpanConverter.ToRuns(note.Draft.Formats.Items)),
            SceneViewerSnapshotProjector.ProjectAnnotations(
                note.Draft.Annotations.Items,
                scope),
            scope.Includes(ViewerSectionKind.Images)
                ? note.Images.Items.Select(image => image.Id.Value).ToArray()
                : Array.Empty<Guid>(),
            SceneViewerSnapshotProjector.ProjectComments(
                note.Draft.Comments.Items,
                scope)));
    }
}
