/*
 * Finds every trait whose key id is in a target set, and either turns each one into a removal
 * command or counts it. Both public methods walk live tags and types from the library registry.
 * When a recycle bin is given, they also walk recycled tags, tags nested in recycled tag folders,
 * and recycled types. Counting additionally walks instances captured in undo history when a
 * registry is passed. Tags contribute their trait folder and types their default folder, each
 * searched through all nested traits, and enumeration is lazy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.Commands.AppDomain.Library.Tags;

/// <summary>
/// Removes traits bound to a set of trait keys from tags (leaf folders),
/// type default folders, recycled tags/types and undo-captured graphs.
/// </summary>
public static class LibraryTraitKeyReferenceScrub
{
    /// <summary>
    /// Builds commands that remove traits bound to the given keys.
    /// </summary>
    public static IEnumerable<Command> BuildScrubCommands(
        LibraryManager library, IReadOnlyCollection<TraitKeyId> keyIds, RecycleBin? recycle = null)
    {
        // Reuses the caller's set when it already is a HashSet, otherwise copies the keys into one
        // so each membership test is a hash lookup; duplicate keys collapse.
        var targets = keyIds as HashSet<TraitKeyId> ?? new HashSet<TraitKeyId>(keyIds);

        // Commands are yielded one at a time, so folder contents are read as the caller iterates
        // rather than when this method is called.
        foreach (var tag in AllTags(library, recycle))
        {
            foreach (var command in BuildFolderScrubCommands(tag.TraitFolder, targets))
            {
                yield return command;
            }
        }

        foreach (var type in AllTypes(library, recycle))
        {
            foreach (var command in BuildFolderScrubCommands(type.DefaultFolder, targets))
            {
                yield return command;
            }
        }
    }

    /// <summary>Counts concrete trait references for removal-impact copy.</summary>
    public static int CountReferences(
        LibraryManager library,
        IReadOnlyCollection<TraitKeyId> keyIds,
        RecycleBin? recycle = null,
        IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        var targets = keyIds as HashSet<TraitKeyId> ?? new HashSet<TraitKeyId>(keyIds);
        var count = 0;
        foreach (var tag in AllTags(library, recycle, undoHistoryRegistry))
        {
            // Counts matching traits anywhere in the folder tree; for example, a tag with four
            // traits of which two carry a target key adds 2.
            count += tag.TraitFolder.GetAllTraits().Count(trait => targets.Contains(trait.Key.Id));
        }

        foreach (var type in AllTypes(library, recycle, undoHistoryRegistry))
        {
            count += type.DefaultFolder.GetAllTraits().Count(trait => targets.Contains(trait.Key.Id));
        }

        return count;
    }

    private static IEnumerable<BaseTag> AllTags(
        LibraryManager library, RecycleBin? recycle, IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        foreach (var tag in library.Registry.Tags.Items)
        {
            yield return tag;
        }

        if (recycle is not null)
        {
            foreach (var item in recycle.Items.Items.OfType<BaseTag>())
            {
                yield return item;
            }

            // Recycled tag folders can hold tags at any depth, so each one is expanded to all the
            // tags beneath it.
            foreach (var folder in recycle.Items.Items.OfType<Elvoro.AppDomain.Library.Tags.TagManager.TagFolder>())
            {
                foreach (var tag in folder.GetAllOfType<BaseTag>())
                {
                    yield return tag;
                }
            }
        }

        // Undo-captured instances are searched only when a registry is supplied;
        // BuildScrubCommands calls this without one.
        if (undoHistoryRegistry is null)
        {
            yield break;
        }

        foreach (var tag in undoHistoryRegistry.EnumerateCapturedInstances<BaseTag>())
        {
            yield return tag;
        }

        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<Elvoro.AppDomain.Library.Tags.TagManager.TagFolder>())
        {
            foreach (var tag in folder.GetAllOfType<BaseTag>())
            {
                yield return tag;
            }
        }
    }

    private static IEnumerable<TagType> AllTypes(
        LibraryManager library, RecycleBin? recycle, IUndoHistoryRegistry? undoHistoryRegistry = null)
    {
        foreach (var type in library.Registry.Types.Items)
        {
            yield return type;
        }

        if (recycle is not null)
        {
            foreach (var item in recycle.Items.Items.OfType<TagType>())
            {
                yield return item;
            }
        }

        if (undoHistoryRegistry is null)
        {
            yield break;
        }

        foreach (var type in undoHistoryRegistry.EnumerateCapturedInstances<TagType>())
        {
            yield return type;
        }
    }

    private static IEnumerable<Command> BuildFolderScrubCommands(TraitFolder root, HashSet<TraitKeyId> targets)
    {
        foreach (var trait in root.GetAllTraits())
        {
            if (!targets.Contains(trait.Key.Id))
            {
                continue;
            }

            // The removal command works on the trait's immediate parent, which may be a nested
            // subfolder rather than the root, so it is located by trait id; a trait whose parent
            // is not found is skipped.
            var parent = TraitFolderNavigation.FindParentFolder(root, trait.Id.Value);
            if (parent is null)
            {
                continue;
            }

            var capturedParent = parent;
            var traitId = trait.Id;
            // Each matching trait gets its own command that returns this parent instance and
            // removes just that one trait id from it.
            yield return new RemoveFolderCommand<ITagItem>(
                () => capturedParent,
                [traitId.Value]);
        }
    }
}
