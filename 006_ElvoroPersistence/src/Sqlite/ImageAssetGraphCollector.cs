/*
 * Gathers every image asset a project holds into one list, each object once, in the order it is
 * first met. Icons stored only as ids are resolved through an index built up front from both the
 * library and the recycle bin. The code then walks the library assets, trait folders, tags, tag
 * types, markers, background notes, explorer folder trees, map images and corkboard snippets, then
 * the recycle bin. All these walks share one id-to-asset map, so the same object can be met many
 * times. Two different objects that carry one id stop the run with an error.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Collects every image asset reachable from a project, each object exactly once.
/// </summary>
public static class ImageAssetGraphCollector
{
    /// <summary>
    /// The runtime types a recycle-bin item may have. The check compares the exact type from
    /// GetType(), so a subclass of a listed type is rejected unless it is listed itself.
    /// </summary>
    private static readonly ImmutableArray<Type> RecyclableTypeClassifications =
        [
            typeof(Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CharacterTag),
            typeof(Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.CustomTag),
            typeof(Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags.LocationTag),
            typeof(Elvoro.AppDomain.Library.Tags.TagType),
            typeof(Elvoro.AppDomain.Beats.Marker),
            typeof(Elvoro.AppDomain.Outcomes.Outcome),
            typeof(Elvoro.AppDomain.Metrics.MetricKey),
            typeof(Elvoro.AppDomain.Library.Tags.TagItems.TraitKey),
            typeof(Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData),
            typeof(Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene),
            typeof(Elvoro.AppDomain.Project.RecycledPlacementReceipt),
            typeof(Elvoro.AppDomain.Library.StoryPosition.SceneFolder),
            typeof(Elvoro.AppDomain.Library.Tags.TagItems.TraitKeyFolder),
            typeof(Elvoro.AppDomain.Library.Tags.TagManager.TagFolder),
            typeof(Elvoro.AppDomain.Library.Background.BackgroundNote),
            typeof(Elvoro.AppDomain.Library.Background.BackgroundNoteFolder),
            typeof(Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder),
            typeof(Elvoro.AppDomain.Library.Assets.AssetFolder),
            typeof(Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset)
        ];

    /// <summary>
    /// Exposes the same array that CanClassifyRecyclableType checks against, so both always agree.
    /// </summary>
    internal static ImmutableArray<Type> ClassifiedRecyclableTypes => RecyclableTypeClassifications;

    /// <summary>
    /// A type counts only if it appears in the list exactly; base types and interfaces give no
    /// match.
    /// </summary>
    internal static bool CanClassifyRecyclableType(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        return RecyclableTypeClassifications.Contains(type);
    }

    /// <summary>
    /// The returned order follows the walks below, so reordering them changes the output order but
    /// not its contents. It throws PersistenceException for a duplicate id held by different
    /// objects, or for a recycle-bin item whose type is not classified.
    /// </summary>
    public static IReadOnlyList<ImageAsset> CollectAll(ProjectManager project)
    {
        ArgumentNullException.ThrowIfNull(project);

        var assets = new List<ImageAsset>();
        // Keyed by the asset's Guid, this map is the single record of what is already collected,
        // while the list beside it keeps first-seen order for the result.
        var assetsById = new Dictionary<Guid, ImageAsset>();

        // One object per sub-folder; cycles and repeated references collapse by
        // object identity.
        var traitFolderObservations = new ReferenceIdentityTracker<Elvoro.AppDomain.Library.Tags.TagItems.TraitFolder>(
            folder => folder.Id.Value,
            "trait folder");

        // This map must be filled before any CollectIcon call, because folders and recycled items
        // refer to icons only by id. TryAdd keeps the first asset for an id that repeats.
        var iconAssetIndex = new Dictionary<Guid, ImageAsset>();
        foreach (var icon in Elvoro.AppDomain.Library.ImageAssetHomes.All(project.LibraryManager, project.LibraryRecycleBin))
            iconAssetIndex.TryAdd(icon.Id.Value, icon);

        foreach (var asset in project.LibraryManager.GetAllAssets())
        {
            Collect(asset);
        }

        // Trait folder sub-tree.
        var tagRegistry = project.LibraryManager.Registry;
        // The default folders of tag types come first, then each tag's trait folder. CollectTag
        // and CollectTagType walk the same folders again later, but Collect skips images it
        // already holds.
        foreach (var folder in tagRegistry.Types.Items.Select(tagType => tagType.DefaultFolder)
                                         .Concat(tagRegistry.Tags.Items.Select(tag => tag.TraitFolder)))
        {
            CollectTraitFolder(folder);
        }

        // Tags.
        foreach (var tag in tagRegistry.Tags.Items)
        {
            CollectTag(tag);
        }

        // Tag types.
        foreach (var tagType in tagRegistry.Types.Items)
        {
            CollectTagType(tagType);
        }

        foreach (var marker in project.LibraryManager.MarkerRegistry.Keys.Items)
            CollectMarker(marker);

        foreach (var note in project.LibraryManager.AllBackgroundNotes())
            CollectBackgroundNote(note);

        // Each workspace gives three scene roots: story, off-screen and potential positions.
        CollectFolders<Elvoro.AppDomain.Library.StoryPosition.SceneFolder, ISceneExplore>(
            project.Workspaces.SelectMany(entry => new[]
            {
                entry.StoryScenePosition,
                entry.OffScreenScenePosition,
                entry.PotentialScenePosition
            }),
            "scene folder");

        // Only folder icons are gathered in these folder walks; the items inside the folders add
        // nothing here.
        CollectFolders<Elvoro.AppDomain.Library.Tags.TagManager.TagFolder, ITagExplore>(project.LibraryManager.Tags.Items, "tag folder");
        CollectFolders<Elvoro.AppDomain.Library.Tags.TagItems.TraitKeyFolder, ITraitKeyItem>(new Elvoro.AppDomain.Library.Tags.TagItems.TraitKeyFolder[]
                       {
                           project.LibraryManager.TraitRoot
                       },
                       "trait-key folder");

        CollectFolders<Elvoro.AppDomain.Library.Background.BackgroundNoteFolder, IBackgroundNoteExplore>(new Elvoro.AppDomain.Library.Background.BackgroundNoteFolder[]
                       {
                           project.LibraryManager.BackgroundNoteRoot
                       },
                       "background note folder");

        CollectFolders<Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder, ILibraryDefinitionExplore>(new Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder[]
                       {
                           project.LibraryManager.MetricRoot,
                           project.LibraryManager.MarkerRoot,
                           project.LibraryManager.OutcomeRoot
                       },
                       "Library definition folder");

        CollectFolders<Elvoro.AppDomain.Library.Assets.AssetFolder, IAssetExplore>(new Elvoro.AppDomain.Library.Assets.AssetFolder[]
                       {
                           project.LibraryManager.ImageAssetRoot,
                           project.LibraryManager.IconAssetRoot
                       },
                       "asset folder");

        // Map images.
        foreach (var map in project.Map.GetAllMaps())
        {
            // Maps without an image are skipped rather than passed to Collect, which reads
            // asset.Id without a null check.
            if (map.Image is not null)
            {
                Collect(map.Image);
            }
        }

        // Snippets (corkboard).
        foreach (var snippet in project.Corkboard.GetAllSnippets())
        {
            if (snippet.Image is not null)
            {
                Collect(snippet.Image);
            }
        }

        // Recyclable roots live outside the live graph but still own image
        // objects.  New recyclable node types must be classified here
        // deliberately before persistence.
        foreach (var recyclable in project.LibraryRecycleBin.Items.Items)
        {
            // This runs before the switch so that an unlisted subclass cannot slip through a
            // broader case such as BaseTag. Every recycled type has to be listed on purpose.
            if (!CanClassifyRecyclableType(recyclable.GetType()))
            {
                throw new PersistenceException(
                    $"Recyclable type '{recyclable.GetType().Name}' has no image-ownership classification.",
                    "collect image assets");
            }

            // Cases are tested in order, so any BaseTag subclass lands in the first case.
            switch (recyclable)
            {
                case Elvoro.AppDomain.Library.Tags.BaseTag tag:
                    CollectTag(tag);
                    break;
                case Elvoro.AppDomain.Library.Tags.TagType tagType:
                    CollectTagType(tagType);
                    break;
                case Elvoro.AppDomain.Library.Background.BackgroundNote note:
                    CollectBackgroundNote(note);
                    break;
                case ImageAsset image:
                    Collect(image);
                    break;
                case Elvoro.AppDomain.Library.StoryPosition.SceneFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Library.Tags.TagItems.TraitKeyFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Library.Tags.TagManager.TagFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Library.Background.BackgroundNoteFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Library.Definitions.LibraryDefinitionFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Library.Assets.AssetFolder folder:
                    CollectIcon(folder.IconAssetId);
                    break;
                case Elvoro.AppDomain.Beats.Marker marker:
                    CollectMarker(marker);
                    break;
                // These listed types pass with no images collected for them.
                case Elvoro.AppDomain.Outcomes.Outcome:
                case Elvoro.AppDomain.Metrics.MetricKey:
                case Elvoro.AppDomain.Library.Tags.TagItems.TraitKey:
                case Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneData:
                case Elvoro.AppDomain.Workspace.Items.Scenes.Presentation.WorkspaceScene:
                case Elvoro.AppDomain.Project.RecycledPlacementReceipt:
                    break;
                // Reached by any type that passes the list check but matches no case above; it
                // fails the same way as an unlisted type.
                default:
                    throw new PersistenceException(
                        $"Recyclable type '{recyclable.GetType().Name}' has no image-ownership classification.",
                        "collect image assets");
            }
        }

        // Returns the list built up by the local functions below, in first-seen order.
        return assets;

        // Dedupe by id, then by identity. For example, asset A with id G is added once, and a
        // second reference to A returns early. A different object B that also carries G throws,
        // with G written in the D format (hyphens, no braces).
        void Collect(ImageAsset asset)
        {
            if (assetsById.TryGetValue(asset.Id.Value, out var existing))
            {
                if (!ReferenceEquals(existing, asset))
                {
                    throw new PersistenceException(
                        $"Distinct image asset objects share entity id '{asset.Id.Value:D}'.",
                        "collect image assets");
                }

                return;
            }

            assetsById.Add(asset.Id.Value, asset);
            assets.Add(asset);
        }

        // A null id, or an id not in iconAssetIndex, does nothing, so a dangling icon reference is
        // silently dropped.
        void CollectIcon(Guid? iconAssetId)
        {
            if (iconAssetId is { } assetId && iconAssetIndex.TryGetValue(assetId, out var asset))
                Collect(asset);
        }

        // Walks the root and its nested TraitFolder children breadth-first, passing the tracker
        // shared by every call, then takes each visited folder's icon and its traits' images.
        void CollectTraitFolder(Elvoro.AppDomain.Library.Tags.TagItems.TraitFolder root)
        {
            foreach (var folder in ReferenceIdentityTraversal.BreadthFirst(
                [root],
                current => current.Items.Items.OfType<Elvoro.AppDomain.Library.Tags.TagItems.TraitFolder>(),
                traitFolderObservations))
            {
                CollectIcon(folder.IconAssetId);

                // Only direct Trait items are read here; nested folders are reached through the
                // traversal itself.
                foreach (var trait in folder.Items.Items.OfType<Elvoro.AppDomain.Library.Tags.TagItems.Trait>())
                {
                    foreach (var image in trait.Images.Items)
                    {
                        Collect(image);
                    }
                }
            }
        }

        // The profile comes first, then the icon, then the gallery images, then the trait folder
        // tree. That sequence sets where this tag's assets fall in the result.
        void CollectTag(Elvoro.AppDomain.Library.Tags.BaseTag tag)
        {
            if (tag.Profile is not null)
            {
                Collect(tag.Profile);
            }

            if (tag.Icon is not null)
            {
                Collect(tag.Icon);
            }

            foreach (var image in tag.Images.Items)
            {
                Collect(image);
            }

            CollectTraitFolder(tag.TraitFolder);
        }

        void CollectTagType(Elvoro.AppDomain.Library.Tags.TagType tagType)
        {
            // A tag type adds its own icon, then everything under its default trait folder.
            if (tagType.IconAsset is not null)
            {
                Collect(tagType.IconAsset);
            }

            CollectTraitFolder(tagType.DefaultFolder);
        }

        void CollectBackgroundNote(Elvoro.AppDomain.Library.Background.BackgroundNote note)
        {
            foreach (var image in note.Images.Items)
            {
                Collect(image);
            }
        }

        // Markers own at most one image, their icon.
        void CollectMarker(Elvoro.AppDomain.Beats.Marker marker)
        {
            if (marker.IconAsset is not null)
                Collect(marker.IconAsset);
        }

        // Unlike CollectTraitFolder, each call builds its own traversal from an id selector and a
        // description, not the shared trait-folder tracker. Only the icon of each folder it
        // reaches is collected.
        void CollectFolders<TFolder, TItem>(IEnumerable<TFolder> roots, string description)
            where TFolder : Elvoro.Core.Structures.Trees.ExploreFolder<TItem>
            where TItem : class, Elvoro.Core.Structures.Trees.IExplore
        {
            foreach (var folder in ReferenceIdentityTraversal.BreadthFirst(
                roots,
                current => current.Items.Items.OfType<TFolder>(),
                folder => folder.Id.Value,
                description))
            {
                CollectIcon(folder.IconAssetId);
            }
        }
    }
}
