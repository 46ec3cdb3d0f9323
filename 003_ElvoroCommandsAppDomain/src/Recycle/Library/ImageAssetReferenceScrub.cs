/*
 * Finds the objects that refer to a set of image assets, and either counts those references or
 * builds commands that remove them. Both public methods first gather candidate owners into sets
 * that drop repeated instances. The owners come from the library registries, the library recycle
 * bin, the optional map and corkboard, and instances captured in undo history. Each owner is then
 * tested against the target id set. Folder icons are handled by FolderIconReferenceScrub with the
 * same inputs and target ids.
 */
using Elvoro.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Beats.Glyph;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.Tags.Glyph;
using Elvoro.Commands.AppDomain.Library.Tags.Images;
using Elvoro.Commands.AppDomain.Map;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Map;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

public static class ImageAssetReferenceScrub
{
    /// <summary>
    /// Returns a count of single references, not of owners. A tag whose profile and icon are both
    /// targets adds two, and each matching image in a collection adds one. Each map or snippet,
    /// live or captured in undo history, adds one when its Image matches.
    /// </summary>
    public static int CountReferences(LibraryManager library, IReadOnlyCollection<AssetId> assetIds, RecycleBin libraryRecycle, MapManager? map, CorkboardManager? corkboard, IUndoHistoryRegistry undoHistoryRegistry)
    {
        // The raw Guid values are used for lookups, and duplicate ids in assetIds collapse here.
        HashSet<Guid> targetIds = assetIds.Select(id => id.Value).ToHashSet();
        Owners owners = CollectOwners(library, libraryRecycle, map, corkboard, undoHistoryRegistry);
        int references = CountOptionalReferences(owners, targetIds);

        references += FolderIconReferenceScrub.CountReferences(library, libraryRecycle, undoHistoryRegistry, targetIds);

        // The captured sets hold only instances that are not also live, so an object found in both
        // places is counted once.
        references += owners.LiveMaps.Count(owner => owner.Image is not null && assetIds.Contains(owner.Image.Id));
        references += owners.LiveSnippets.Count(owner => owner.Image is not null && assetIds.Contains(owner.Image.Id));
        references += owners.CapturedMaps.Count(owner => owner.Image is not null && assetIds.Contains(owner.Image.Id));
        references += owners.CapturedSnippets.Count(owner => owner.Image is not null && assetIds.Contains(owner.Image.Id));
        return references;
    }

    /// <summary>
    /// Builds commands without running them. Single-image slots are set to null, and matching
    /// images are removed from collections. Each resolver lambda returns the captured owner for its
    /// own id only. So a command acts on that exact instance, whether it came from the registry,
    /// the recycle bin or undo history.
    /// </summary>
    internal static IReadOnlyList<Command> BuildScrubCommands(LibraryManager library, IReadOnlyCollection<AssetId> assetIds, RecycleBin libraryRecycle, MapManager? map, CorkboardManager? corkboard, IUndoHistoryRegistry undoHistoryRegistry)
    {
        HashSet<Guid> targetIds = assetIds.Select(id => id.Value).ToHashSet();
        Owners owners = CollectOwners(library, libraryRecycle, map, corkboard, undoHistoryRegistry);
        List<Command> commands = [];
        // This one resolver is shared by every command that sets a tag, tag type or marker image
        // slot.
        Func<AssetId, ImageAsset> resolveImage = new LibraryDefinitionResolver(library, libraryRecycle, undoHistoryRegistry).FindImageAsset;

        foreach (BaseTag tag in owners.Tags)
        {
            if (tag.Profile is ImageAsset profile && targetIds.Contains(profile.Id.Value))
                commands.Add(SetTagImageCommand.ForProfile(id => id == tag.Id ? tag : null, tag.Id, null, resolveImage));

            if (tag.Icon is ImageAsset icon && targetIds.Contains(icon.Id.Value))
                commands.Add(SetTagImageCommand.ForIcon(id => id == tag.Id ? tag : null, tag.Id, null, resolveImage));

            // ToList takes the matching images now, so the ids targeted are fixed when the
            // commands are built rather than when a deferred query is enumerated.
            foreach (ImageAsset image in tag.Images.Items.Where(image => targetIds.Contains(image.Id.Value)).ToList())
                commands.Add(new RemoveTagImageCommand(id => id == tag.Id ? tag : null, tag.Id, image.Id));
        }

        foreach (Trait trait in owners.Traits)
        {
            // Traits come from every tag and tag type collected, plus traits captured in undo
            // history.
            foreach (ImageAsset image in trait.Images.Items.Where(image => targetIds.Contains(image.Id.Value)).ToList())
                commands.Add(new RemoveTraitImageCommand(id => id == trait.Id ? trait : null, trait.Id, image.Id));
        }

        foreach (TagType tagType in owners.TagTypes)
            if (tagType.IconAsset is ImageAsset iconAsset && targetIds.Contains(iconAsset.Id.Value))
                commands.Add(SetTagTypeIconAssetCommand.ForResolvedType(id => id == tagType.Id ? tagType : null, tagType.Id, null, resolveImage));

        foreach (Marker marker in owners.Markers)
            if (marker.IconAsset is ImageAsset iconAsset && targetIds.Contains(iconAsset.Id.Value))
                commands.Add(SetMarkerIconAssetCommand.ForResolvedMarker(id => id == marker.Id ? marker : null, marker.Id, null, resolveImage));

        // Folder icon commands come from the same helper that supplies the folder count, using the
        // same target ids.
        commands.AddRange(FolderIconReferenceScrub.BuildScrubCommands(library, libraryRecycle, undoHistoryRegistry, targetIds));

        foreach (BackgroundNote note in owners.Notes)
        {
            foreach (ImageAsset image in note.Images.Items.Where(image => targetIds.Contains(image.Id.Value)).ToList())
                commands.Add(new RemoveBackgroundNoteImageCommand(() => note, image.Id));
        }

        // Only live maps get a command here, and each one sets the map's image to null. The image
        // resolver it supplies throws HighLevelValidateException when ImageAssetHomes.Resolve
        // returns null for an id.
        if (map is not null)
        {
            foreach (MapImage owner in owners.LiveMaps.Where(owner => owner.Image is not null && targetIds.Contains(owner.Image.Id.Value)))
            {
                commands.Add(new MapImageSetImageCommand(
                    () => map,
                    id => Elvoro.AppDomain.Library.ImageAssetHomes.Resolve(library, libraryRecycle, id) ?? throw new HighLevelValidateException($"Asset '{id.Value:D}' is not resolvable."),
                    owner.Id.Value,
                    null));
            }
        }

        if (corkboard is not null)
        {
            // Snippets whose image matches are removed outright rather than cleared. All of them
            // go into a single SnippetRemoveCommand, and no command is added when none match.
            List<SnippetId> snippetIds = owners.LiveSnippets
                .Where(owner => owner.Image is not null && targetIds.Contains(owner.Image.Id.Value))
                .Select(owner => owner.Id)
                .ToList();
            if (snippetIds.Count > 0)
                commands.Add(new Elvoro.Commands.AppDomain.Snippets.SnippetRemoveCommand(() => corkboard, snippetIds));
        }

        return commands;
    }

    /// <summary>
    /// Counts references in tags, traits, tag types, markers and background notes. Example: a tag
    /// whose profile is a target and two of whose three images are targets adds 1 + 2 = 3.
    /// </summary>
    private static int CountOptionalReferences(Owners owners, HashSet<Guid> targetIds)
    {
        int count = 0;
        foreach (BaseTag tag in owners.Tags)
        {
            if (tag.Profile is ImageAsset profile && targetIds.Contains(profile.Id.Value))
                count++;
            if (tag.Icon is ImageAsset icon && targetIds.Contains(icon.Id.Value))
                count++;
            count += tag.Images.Items.Count(image => targetIds.Contains(image.Id.Value));
        }

        count += owners.Traits.Sum(trait => trait.Images.Items.Count(image => targetIds.Contains(image.Id.Value)));
        count += owners.TagTypes.Count(type => type.IconAsset is ImageAsset iconAsset && targetIds.Contains(iconAsset.Id.Value));
        count += owners.Markers.Count(marker => marker.IconAsset is ImageAsset iconAsset && targetIds.Contains(iconAsset.Id.Value));
        count += owners.Notes.Sum(note => note.Images.Items.Count(image => targetIds.Contains(image.Id.Value)));
        return count;
    }

    /// <summary>
    /// Collects owners in a fixed order: library registries, the recycle bin, the live map and
    /// corkboard, then undo history. Because every set compares by reference, an object reached
    /// through several sources is held once.
    /// </summary>
    private static Owners CollectOwners(LibraryManager library, RecycleBin libraryRecycle, MapManager? map, CorkboardManager? corkboard, IUndoHistoryRegistry undoHistoryRegistry)
    {
        Owners owners = new();
        foreach (BaseTag tag in library.Registry.Tags.Items)
            AddTag(owners, tag);
        foreach (TagType tagType in library.Registry.Types.Items)
            AddTagType(owners, tagType);
        foreach (Marker marker in library.MarkerRegistry.Keys.Items)
            owners.Markers.Add(marker);
        foreach (BackgroundNote note in library.AllBackgroundNotes())
            owners.Notes.Add(note);

        // Recycle bin entries of any other kind are skipped. Traits are not matched here because
        // they arrive through their tag or tag type.
        foreach (IRecyclable entry in libraryRecycle.Items.Items)
        {
            switch (entry)
            {
                case BaseTag tag:
                    AddTag(owners, tag);
                    break;
                case TagType tagType:
                    AddTagType(owners, tagType);
                    break;
                case Marker marker:
                    owners.Markers.Add(marker);
                    break;
                case BackgroundNote note:
                    owners.Notes.Add(note);
                    break;
            }
        }

        if (map is not null)
            foreach (MapImage mapImage in map.GetAllMaps())
                owners.LiveMaps.Add(mapImage);

        if (corkboard is not null)
            foreach (Snippet snippet in corkboard.GetAllSnippets())
                owners.LiveSnippets.Add(snippet);

        // A null registry ends collection here, so no undo-captured owners are added.
        if (undoHistoryRegistry is null)
            return owners;
        foreach (BaseTag tag in undoHistoryRegistry.EnumerateCapturedInstances<BaseTag>())
            AddTag(owners, tag);
        foreach (TagType tagType in undoHistoryRegistry.EnumerateCapturedInstances<TagType>())
            AddTagType(owners, tagType);
        foreach (Marker marker in undoHistoryRegistry.EnumerateCapturedInstances<Marker>())
            owners.Markers.Add(marker);
        foreach (Trait trait in undoHistoryRegistry.EnumerateCapturedInstances<Trait>())
            owners.Traits.Add(trait);
        foreach (BackgroundNote note in undoHistoryRegistry.EnumerateCapturedInstances<BackgroundNote>())
            owners.Notes.Add(note);
        // This check depends on the live sets being filled earlier in this method, which is why
        // the map and corkboard are read before undo history.
        foreach (MapImage mapImage in undoHistoryRegistry.EnumerateCapturedInstances<MapImage>())
            if (!owners.LiveMaps.Contains(mapImage))
                owners.CapturedMaps.Add(mapImage);

        foreach (Snippet snippet in undoHistoryRegistry.EnumerateCapturedInstances<Snippet>())
            if (!owners.LiveSnippets.Contains(snippet))
                owners.CapturedSnippets.Add(snippet);

        return owners;
    }

    /// <summary>
    /// HashSet.Add returns false for an instance already present, so its traits are not walked a
    /// second time.
    /// </summary>
    private static void AddTag(Owners owners, BaseTag tag)
    {
        if (!owners.Tags.Add(tag))
            return;
        foreach (Trait trait in tag.TraitFolder.GetAllTraits())
            owners.Traits.Add(trait);
    }

    /// <summary>
    /// Tag types add the traits held in their default folder, in the same way that tags add their
    /// own traits.
    /// </summary>
    private static void AddTagType(Owners owners, TagType tagType)
    {
        if (!owners.TagTypes.Add(tagType))
            return;
        foreach (Trait trait in tagType.DefaultFolder.GetAllTraits())
            owners.Traits.Add(trait);
    }

    /// <summary>
    /// Every set compares by reference. Two distinct objects with equal ids are both kept, while
    /// one object met in several sources is kept only once.
    /// </summary>
    private sealed class Owners
    {
        public HashSet<BaseTag> Tags { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<TagType> TagTypes { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<Marker> Markers { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<Trait> Traits { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<BackgroundNote> Notes { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<MapImage> LiveMaps { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<Snippet> LiveSnippets { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<MapImage> CapturedMaps { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<Snippet> CapturedSnippets { get; } = new(ReferenceEqualityComparer.Instance);
    }
}
