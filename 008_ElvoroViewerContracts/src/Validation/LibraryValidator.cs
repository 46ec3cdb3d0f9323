/*
 * Checks a Viewer Library snapshot for structural consistency and reports the first violation by
 * throwing InvalidDataException; on success it returns nothing. Validate first rejects missing
 * collections and null records, then checks categories against the contract's fixed category list,
 * then walks the nodes twice: the first pass checks each node on its own and fills a node-ID
 * dictionary, and the second uses that dictionary to resolve parents and walk ancestor chains.
 * Once the tree is proven, four helpers check tag read data, background note bodies, marker icons
 * and trait-key folders, in that order. The helpers rebuild kind-based ID sets from
 * snapshot.Nodes, and the first three share the asset-ID set built from assetIds.
 */
using System.IO;

namespace Elvoro.Viewer.Contracts.Validation;

using Elvoro.Viewer.Contracts.Library;

/// <summary>
/// Validates the Viewer-exclusive Library snapshot before any asset can be
/// admitted or wrapped into a signed .veditorial package.
/// </summary>
internal static class LibraryValidator
{
    /// <summary>
    /// Validates Library category/node identity, parent edges, and scene anchors.
    /// </summary>
    /// <param name="snapshot">Structural Library snapshot.</param>
    /// <param name="sceneDetails">Validated current scene-detail records whose IDs anchor Scene rows.</param>
    /// <param name="assetIds">Asset descriptors already validated by <see cref="AssetValidator"/>.</param>
    public static void Validate(
        LibraryViewerSnapshot snapshot,
        IReadOnlyCollection<ViewerSceneDetail> sceneDetails,
        IReadOnlyCollection<Guid> assetIds)
    {
        // All null checks run up front so that every later loop and LINQ query can dereference
        // each collection and record without its own guard; a single message covers every such
        // case.
        if (snapshot.Categories == null ||
            snapshot.Nodes == null ||
            snapshot.TagTypes == null ||
            snapshot.TagDetails == null ||
            snapshot.TagArticleBlocks == null ||
            snapshot.TagInitialRelationships == null ||
            snapshot.TagReferences == null ||
            snapshot.TagBreadcrumbs == null ||
            snapshot.TagContained == null ||
            snapshot.TagSceneEntries == null ||
            snapshot.TagSceneBeats == null ||
            snapshot.BackgroundNoteBodies == null ||
            snapshot.MarkerIcons == null ||
            snapshot.TraitKeyFolderNodes == null ||
            snapshot.TraitKeyFolders == null ||
            snapshot.Categories.Any(category => category == null) ||
            snapshot.Nodes.Any(node => node == null) ||
            snapshot.TagTypes.Any(tagType => tagType == null) ||
            snapshot.TagDetails.Any(detail => detail == null) ||
            snapshot.TagArticleBlocks.Any(block => block == null) ||
            snapshot.TagInitialRelationships.Any(relationship => relationship == null) ||
            snapshot.TagReferences.Any(reference => reference == null) ||
            snapshot.TagBreadcrumbs.Any(breadcrumb => breadcrumb == null) ||
            snapshot.TagContained.Any(contained => contained == null) ||
            snapshot.TagSceneEntries.Any(entry => entry == null) ||
            snapshot.TagSceneBeats.Any(beat => beat == null) ||
            snapshot.BackgroundNoteBodies.Any(body => body == null) ||
            snapshot.MarkerIcons.Any(icon => icon == null) ||
            snapshot.TraitKeyFolderNodes.Any(node => node == null) ||
            snapshot.TraitKeyFolders.Any(entry => entry == null))
        {
            throw new InvalidDataException("Viewer Library snapshot has a missing collection or record.");
        }

        // Only the contract's category list counts as valid, so a snapshot category with any other
        // ID fails below. A contract category that is absent from the snapshot is not rejected
        // here, but any node that points at it fails the categoryIds check in the node loop.
        var expectedCategories = ViewerArtifactContract.LibraryCategories
            .Select(category => category.CategoryId)
            .ToHashSet();

        // Category identity and text are verified before any node can anchor to it,
        // so duplicate or unknown categories fail with one structural diagnostic.
        var categoryIds = new HashSet<Guid>();
        foreach (var category in snapshot.Categories)
        {
            // HashSet.Add returns false on the second occurrence of an ID, which rejects
            // duplicates. Name, ShortName and Icon are only checked for null, so empty strings
            // pass.
            if (!expectedCategories.Contains(category.CategoryId) ||
                !categoryIds.Add(category.CategoryId) ||
                category.Name == null ||
                category.ShortName == null ||
                category.Icon == null)
            {
                throw new InvalidDataException("Viewer Library category identity or display text is invalid.");
            }
        }

        // Duplicate asset IDs collapse here, and membership tests become constant-time lookups for
        // every asset join in this class.
        var validAssetIds = assetIds.ToHashSet();
        // Filled during the first pass and read-only afterwards; the second pass needs it complete
        // because a parent may appear later in the list than its child.
        var nodes = new Dictionary<Guid, ViewerLibraryNode>();

        // Scene leaves must reference report-owned details so Library cannot invent
        // narrative content or bypass the sealed scene-detail source family.
        var sceneIds = sceneDetails.Select(detail => detail.SceneId).ToHashSet();

        // Persisted ordinal is intentionally not constrained: gaps are meaningful,
        // while equal ordinals without the stable fallback remain a safe tie.
        foreach (var node in snapshot.Nodes)
        {
            // The empty ID is rejected, and the same node cannot appear twice.
            if (node.NodeId == Guid.Empty ||
                !nodes.TryAdd(node.NodeId, node) ||
                !categoryIds.Contains(node.CategoryId))
            {
                throw new InvalidDataException("Viewer Library node identity or category is invalid.");
            }

            // Defined values, valid category membership, and scene-anchor shape are
            // published as structural invariants rather than inferred in the UI.
            if (!Enum.IsDefined(node.Kind))
            {
                throw new InvalidDataException("Viewer Library node kind is undefined.");
            }

            // Enum.IsDefined has already rejected unknown kinds, so CategoryFor maps each kind
            // that reaches this point to a contract category. For example, a Metric node stored
            // under the Tags category ID fails here.
            if (CategoryFor(node.Kind) != node.CategoryId)
            {
                throw new InvalidDataException("Viewer Library node kind is in the wrong category.");
            }

            // Per-kind content rules: a Scene node's own ID must be a scene-detail ID, and only
            // Scene nodes may have a null Name. Tag and Outcome nodes need a non-blank ColorHex,
            // while a Metric only needs it non-null, so an empty string passes. Other kinds have
            // no color rule.
            if ((node.Kind == ViewerLibraryNodeKind.Scene && !sceneIds.Contains(node.NodeId)) ||
                (node.Kind != ViewerLibraryNodeKind.Scene && node.Name == null) ||
                (node.Kind == ViewerLibraryNodeKind.Tag && string.IsNullOrWhiteSpace(node.ColorHex)) ||
                (node.Kind == ViewerLibraryNodeKind.Metric && node.ColorHex == null) ||
                (node.Kind == ViewerLibraryNodeKind.Outcome && string.IsNullOrWhiteSpace(node.ColorHex)))
            {
                throw new InvalidDataException("Viewer Library node content or scene reference is invalid.");
            }

            // IsFolder does not include TagType, so TagType nodes and every leaf must leave all
            // four icon fields unset.
            if (!IsFolder(node.Kind) &&
                (node.IconGlyph != null || node.IconWeight != null || node.IconColorHex != null || node.IconAssetId.HasValue))
            {
                throw new InvalidDataException("Viewer Library leaf node carries a folder-only authored icon.");
            }

            // Only folder nodes can reach this line with an icon asset, and that asset must be
            // among the supplied asset IDs.
            if (node.IconAssetId is { } iconAssetId && !validAssetIds.Contains(iconAssetId))
            {
                throw new InvalidDataException("Viewer Library node icon asset join is invalid.");
            }
        }

        // A second pass proves every parent reference, rejects cycles, and
        // requires each Tag to sit under a TagType ancestor.
        foreach (var node in snapshot.Nodes)
        {
            // Only the direct parent is checked here: it must exist, sit in the same category, and
            // be allowed by CanContain. Nodes without a parent are roots of any kind.
            if (node.ParentNodeId is { } parentId)
            {
                if (!nodes.TryGetValue(parentId, out var parent) ||
                    parent.CategoryId != node.CategoryId ||
                    !CanContain(parent.Kind, node.Kind))
                {
                    throw new InvalidDataException("Viewer Library node has a missing or invalid parent reference.");
                }
            }

            // seen is fresh for each starting node, so each walk costs its own depth. Worked
            // cycle: A's parent is B and B's parent is A; the walk from A adds A, moves to B, adds
            // B, moves back to A, and Add fails.
            var seen = new HashSet<Guid>();
            var current = node;

            // Only Tag leaves must reach a TagType; other kinds only need a
            // resolvable, acyclic parent chain.
            var foundCategoryRoot = node.Kind != ViewerLibraryNodeKind.Tag;
            // The walk includes the starting node itself. CanContain lets a Tag sit only under a
            // TagType or TagFolder, and a TagFolder only under those two, so a Tag fails here when
            // its chain ends at a root TagFolder or when the Tag itself has no parent.
            while (true)
            {
                if (!seen.Add(current.NodeId))
                {
                    throw new InvalidDataException("Viewer Library hierarchy contains a cycle.");
                }

                if (current.Kind == ViewerLibraryNodeKind.TagType)
                {
                    foundCategoryRoot = true;
                }

                if (current.ParentNodeId is not { } nextParentId)
                {
                    break;
                }

                // An ancestor's own parent is checked only when the loop reaches that ancestor, so
                // this missing-parent error can fire during an earlier node's walk.
                if (!nodes.TryGetValue(nextParentId, out current!))
                {
                    throw new InvalidDataException("Viewer Library node has a missing parent reference.");
                }
            }

            if (!foundCategoryRoot)
            {
                throw new InvalidDataException("Viewer Tag has no TagType ancestor.");
            }
        }

        // These run only after the hierarchy is fully proven, so they can trust each node's kind
        // when they build their ID sets; each throws independently.
        ValidateTagReadDetails(snapshot, validAssetIds);
        ValidateBackgroundNoteBodies(snapshot, validAssetIds);
        ValidateMarkerIcons(snapshot, validAssetIds);
        ValidateTraitKeyFolders(snapshot);
    }

    /// <summary>
    /// Validates the trait-key folder taxonomy, which is kept apart from Library nodes: folder IDs
    /// must be non-empty, unique and named, and parent chains must resolve and end.
    /// </summary>
    private static void ValidateTraitKeyFolders(LibraryViewerSnapshot snapshot)
    {
        var folderParents = new Dictionary<Guid, Guid?>();
        foreach (var folder in snapshot.TraitKeyFolderNodes)
        {
            if (folder.FolderId == Guid.Empty || string.IsNullOrWhiteSpace(folder.Name) ||
                !folderParents.TryAdd(folder.FolderId, folder.ParentFolderId))
            {
                throw new InvalidDataException("Viewer TraitKey folder identity or name is invalid.");
            }
        }

        // Each folder's chain is walked upward with a step counter, and a chain longer than the
        // number of folders must revisit one of them. Example: with 3 folders where X points to Y
        // and Y points back to X, the fourth step pushes seen to 4, which is greater than 3, and
        // the walk throws. A folder that names itself as its parent is caught the same way.
        foreach (var folderId in folderParents.Keys)
        {
            var seen = 0;
            Guid? parentId = folderParents[folderId];
            while (parentId is { } current)
            {
                if (!folderParents.TryGetValue(current, out parentId))
                {
                    throw new InvalidDataException("Viewer TraitKey folder parent join is invalid.");
                }

                if (++seen > folderParents.Count)
                {
                    throw new InvalidDataException("Viewer TraitKey folder taxonomy contains a cycle.");
                }
            }
        }

        var traitIds = new HashSet<Guid>();
        // Each trait key may appear at most once; a null FolderId is accepted and skips the folder
        // join.
        foreach (var entry in snapshot.TraitKeyFolders)
        {
            if (entry.TraitKeyId == Guid.Empty || !traitIds.Add(entry.TraitKeyId) ||
                entry.FolderId is { } folderId && !folderParents.ContainsKey(folderId))
            {
                throw new InvalidDataException("Viewer TraitKey folder identity or folder join is invalid.");
            }
        }
    }

    private static void ValidateMarkerIcons(
        LibraryViewerSnapshot snapshot,
        IReadOnlySet<Guid> assetIds)
    {
        // Together with the duplicate check and the SetEquals below, this makes icons one-to-one
        // with Marker nodes: each Marker has exactly one icon row with a non-blank glyph and tint,
        // and an asset only if the row names one.
        var markerIds = snapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Marker)
            .Select(node => node.NodeId)
            .ToHashSet();
        var iconMarkers = new HashSet<Guid>();

        foreach (var icon in snapshot.MarkerIcons)
        {
            if (!markerIds.Contains(icon.MarkerId) || !iconMarkers.Add(icon.MarkerId) ||
                string.IsNullOrWhiteSpace(icon.IconGlyph) || string.IsNullOrWhiteSpace(icon.IconTintColorHex) ||
                icon.IconAssetId is { } assetId && !assetIds.Contains(assetId))
            {
                throw new InvalidDataException("Viewer Marker icon identity, content, or asset join is invalid.");
            }
        }

        if (!iconMarkers.SetEquals(markerIds))
        {
            throw new InvalidDataException("Viewer Marker icon coverage is incomplete.");
        }
    }

    /// <summary>
    /// Checks the read-side tag tables against the Tag and TagType nodes and the asset set, making
    /// sure each row joins to existing tags, scenes or assets.
    /// </summary>
    private static void ValidateTagReadDetails(
        LibraryViewerSnapshot snapshot,
        IReadOnlySet<Guid> assetIds)
    {
        var tagIds = snapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Tag)
            .Select(node => node.NodeId)
            .ToHashSet();
        var tagTypeIds = new HashSet<Guid>();

        foreach (var tagType in snapshot.TagTypes)
        {
            if (tagType.TagTypeId == Guid.Empty || !tagTypeIds.Add(tagType.TagTypeId) ||
                tagType.IconAssetId is { } assetId && !assetIds.Contains(assetId))
            {
                throw new InvalidDataException("Viewer Library Tag type identity or asset join is invalid.");
            }
        }

        // Coverage is checked by count: two TagType nodes require exactly two distinct TagTypes
        // rows.
        if (tagTypeIds.Count != snapshot.Nodes.Count(node => node.Kind == ViewerLibraryNodeKind.TagType))
        {
            throw new InvalidDataException("Viewer Library Tag type coverage is incomplete.");
        }

        var detailTagIds = new HashSet<Guid>();
        // Each Tag node needs exactly one detail row. GalleryAssetIds must be non-null but may be
        // empty, and IconWeight or IconColorHex may only be set when IconGlyph is non-blank.
        foreach (var detail in snapshot.TagDetails)
        {
            if (!tagIds.Contains(detail.TagId) || !detailTagIds.Add(detail.TagId) ||
                !tagTypeIds.Contains(detail.TagTypeId) ||
                detail.ProfileAssetId is { } profileAssetId && !assetIds.Contains(profileAssetId) ||
                detail.IconAssetId is { } iconAssetId && !assetIds.Contains(iconAssetId) ||
                detail.GalleryAssetIds is not { } galleryAssetIds ||
                galleryAssetIds.Any(galleryId => !assetIds.Contains(galleryId)) ||
                string.IsNullOrWhiteSpace(detail.IconGlyph) && (detail.IconWeight != null || detail.IconColorHex != null))
            {
                throw new InvalidDataException("Viewer Tag detail identity or reference is invalid.");
            }
        }

        if (!detailTagIds.SetEquals(tagIds))
        {
            throw new InvalidDataException("Viewer Tag detail coverage is incomplete.");
        }

        // The key makes Order unique per owning tag; gaps between orders are not checked. Non-Body
        // blocks may carry no runs, annotations or images. The guards run only after Text is known
        // to be non-null, and annotations here may target tags only, so null is passed for the
        // note set.
        var articleKeys = new Dictionary<(Guid TagId, int Order), ViewerTagArticleBlock>();
        foreach (var block in snapshot.TagArticleBlocks)
        {
            var key = (block.OwnerTagId, block.Order);
            if (!tagIds.Contains(block.OwnerTagId) || !articleKeys.TryAdd(key, block) ||
                !Enum.IsDefined(block.Kind) || block.Text == null || block.ImageAssetIds == null ||
                block.ImageAssetIds.Any(assetId => !assetIds.Contains(assetId)) ||
                (block.Kind != ViewerTagArticleBlockKind.Body && (block.Runs is { Length: > 0 } ||
                    block.Annotations is { Length: > 0 } || block.ImageAssetIds.Length != 0)))
            {
                throw new InvalidDataException("Viewer Tag article block identity, join, or content is invalid.");
            }

            ValidationGuards.ValidateFormatRuns(block.Text, block.Runs);
            ValidationGuards.ValidateTextAnnotations(block.Text, block.Annotations, tagIds, null);
        }

        // All-or-none: an empty article table passes, but once any tag has an article, every tag
        // must have one. For example, 3 tags with articles for only 2 fail.
        var articleOwners = articleKeys.Keys.Select(key => key.TagId).ToHashSet();
        if (articleOwners.Count > 0 && !articleOwners.SetEquals(tagIds))
        {
            throw new InvalidDataException("Viewer Tag article coverage is incomplete.");
        }

        // Order must be unique per owner; the target may be any tag, including the owner itself.
        var relationshipKeys = new HashSet<(Guid TagId, int Order)>();
        foreach (var relationship in snapshot.TagInitialRelationships)
        {
            if (!tagIds.Contains(relationship.OwnerTagId) || !tagIds.Contains(relationship.TargetTagId) ||
                !relationshipKeys.Add((relationship.OwnerTagId, relationship.Order)))
            {
                throw new InvalidDataException("Viewer Tag initial relationship identity, join, or order is invalid.");
            }
        }

        // Only ReverseRelationship references need a non-blank Group and a non-empty TraitKeyId;
        // the other kinds only need both tag endpoints.
        foreach (var reference in snapshot.TagReferences)
        {
            if (!tagIds.Contains(reference.OwnerTagId) || !tagIds.Contains(reference.TargetTagId) ||
                !Enum.IsDefined(reference.Kind) ||
                reference.Kind == ViewerTagReferenceKind.ReverseRelationship &&
                (string.IsNullOrWhiteSpace(reference.Group) || reference.TraitKeyId == Guid.Empty))
            {
                throw new InvalidDataException("Viewer Tag reference identity or join is invalid.");
            }
        }

        // Breadcrumbs and contained rows are checked only for endpoint membership, so duplicate
        // rows pass.
        foreach (var breadcrumb in snapshot.TagBreadcrumbs)
        {
            if (!tagIds.Contains(breadcrumb.OwnerTagId) || !tagIds.Contains(breadcrumb.TargetTagId))
            {
                throw new InvalidDataException("Viewer Tag breadcrumb identity or join is invalid.");
            }
        }

        foreach (var contained in snapshot.TagContained)
        {
            if (!tagIds.Contains(contained.OwnerTagId) || !tagIds.Contains(contained.TargetTagId))
            {
                throw new InvalidDataException("Viewer contained Tag identity or join is invalid.");
            }
        }

        // Scene node IDs were already matched to scene details in Validate, so joining entries to
        // these IDs also ties them to report-owned scenes.
        var sceneIds = snapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Scene)
            .Select(node => node.NodeId)
            .ToHashSet();
        // The same tag may list one scene under several kinds, but never under the same kind
        // twice. Beats must match an entry on this full triple, so a beat cannot exist without its
        // entry.
        var sceneEntryKeys = new HashSet<(Guid TagId, ViewerTagSceneEntryKind Kind, Guid SceneId)>();

        foreach (var entry in snapshot.TagSceneEntries)
        {
            if (!tagIds.Contains(entry.OwnerTagId) || !sceneIds.Contains(entry.SceneId) ||
                !Enum.IsDefined(entry.Kind) || !sceneEntryKeys.Add((entry.OwnerTagId, entry.Kind, entry.SceneId)))
            {
                throw new InvalidDataException("Viewer Tag scene identity or join is invalid.");
            }
        }

        foreach (var beat in snapshot.TagSceneBeats)
        {
            if (!sceneEntryKeys.Contains((beat.OwnerTagId, beat.Kind, beat.SceneId)) ||
                beat.Title == null || beat.Role is { } role && !Enum.IsDefined(role))
            {
                throw new InvalidDataException("Viewer Tag scene beat identity, join, or role is invalid.");
            }
        }
    }

    /// <summary>
    /// Requires exactly one body per BackgroundNote node. Annotations may target tags or background
    /// notes, and draft comments are checked against the same text.
    /// </summary>
    private static void ValidateBackgroundNoteBodies(
        LibraryViewerSnapshot snapshot,
        IReadOnlySet<Guid> assetIds)
    {
        var tagIds = snapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.Tag)
            .Select(node => node.NodeId)
            .ToHashSet();
        var backgroundNoteIds = snapshot.Nodes
            .Where(node => node.Kind == ViewerLibraryNodeKind.BackgroundNote)
            .Select(node => node.NodeId)
            .ToHashSet();
        var bodyIds = new HashSet<Guid>();

        foreach (var body in snapshot.BackgroundNoteBodies)
        {
            // Null Text and ImageAssetIds are rejected before the guard calls so that those calls
            // always receive non-null content.
            if (!backgroundNoteIds.Contains(body.NoteId) || !bodyIds.Add(body.NoteId) ||
                body.Text == null || body.ImageAssetIds == null ||
                body.ImageAssetIds.Any(assetId => !assetIds.Contains(assetId)))
            {
                throw new InvalidDataException("Viewer Background Note body identity, join, or text is invalid.");
            }

            ValidationGuards.ValidateFormatRuns(body.Text, body.Runs);
            ValidationGuards.ValidateTextAnnotations(body.Text, body.Annotations, tagIds, backgroundNoteIds);
            ValidationGuards.ValidateDraftComments(body.Text, body.Comments);
        }

        if (!bodyIds.SetEquals(backgroundNoteIds))
        {
            throw new InvalidDataException("Viewer Background Note body coverage is incomplete.");
        }
    }

    /// <summary>
    /// Maps each node kind to the contract category that must hold it; Validate compares the result
    /// with the node's CategoryId.
    /// </summary>
    private static Guid CategoryFor(ViewerLibraryNodeKind kind) => kind switch
    {
        ViewerLibraryNodeKind.TagType or ViewerLibraryNodeKind.TagFolder or ViewerLibraryNodeKind.Tag => ViewerArtifactContract.TagsLibraryCategoryId,
        ViewerLibraryNodeKind.Metric or ViewerLibraryNodeKind.MetricFolder => ViewerArtifactContract.MetricsLibraryCategoryId,
        ViewerLibraryNodeKind.Marker or ViewerLibraryNodeKind.MarkerFolder => ViewerArtifactContract.MarkersLibraryCategoryId,
        ViewerLibraryNodeKind.Outcome or ViewerLibraryNodeKind.OutcomeFolder => ViewerArtifactContract.OutcomesLibraryCategoryId,
        ViewerLibraryNodeKind.SceneFolder or ViewerLibraryNodeKind.Scene => ViewerArtifactContract.ScenesLibraryCategoryId,
        ViewerLibraryNodeKind.BackgroundNoteFolder or ViewerLibraryNodeKind.BackgroundNote => ViewerArtifactContract.BackgroundNotesLibraryCategoryId,
        _ => Guid.Empty
    };

    /// <summary>
    /// Recognizes only nodes whose kind implies folder semantics; only such
    /// nodes may carry an authored icon.
    /// </summary>
    private static bool IsFolder(ViewerLibraryNodeKind kind) => kind is
        ViewerLibraryNodeKind.TagFolder or
        ViewerLibraryNodeKind.SceneFolder or
        ViewerLibraryNodeKind.BackgroundNoteFolder or
        ViewerLibraryNodeKind.MetricFolder or
        ViewerLibraryNodeKind.OutcomeFolder or
        ViewerLibraryNodeKind.MarkerFolder;

    /// <summary>
    /// Allows top-level folders to be empty, but rejects containment shapes that
    /// would smuggle metadata-only rows into a surface for a different category.
    /// </summary>
    private static bool CanContain(ViewerLibraryNodeKind parent, ViewerLibraryNodeKind child) => parent switch
    {
        ViewerLibraryNodeKind.TagType or ViewerLibraryNodeKind.TagFolder => child is ViewerLibraryNodeKind.TagFolder or ViewerLibraryNodeKind.Tag,
        ViewerLibraryNodeKind.SceneFolder => child is ViewerLibraryNodeKind.SceneFolder or ViewerLibraryNodeKind.Scene,
        ViewerLibraryNodeKind.BackgroundNoteFolder => child is ViewerLibraryNodeKind.BackgroundNoteFolder or ViewerLibraryNodeKind.BackgroundNote,
        ViewerLibraryNodeKind.MetricFolder => child is ViewerLibraryNodeKind.Metric or ViewerLibraryNodeKind.MetricFolder,
        ViewerLibraryNodeKind.MarkerFolder => child is ViewerLibraryNodeKind.Marker or ViewerLibraryNodeKind.MarkerFolder,
        ViewerLibraryNodeKind.OutcomeFolder => child is ViewerLibraryNodeKind.Outcome or ViewerLibraryNodeKind.OutcomeFolder,
        _ => false
    };
}
