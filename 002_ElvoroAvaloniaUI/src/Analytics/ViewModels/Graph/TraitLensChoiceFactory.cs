using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.VisualCore.Library.Graph;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;

/// <summary>
/// Builds the chooser entries for a clicked graph token: one entry per Trait key and Folder in the
/// trait tree, each carrying its folder path as context (keys at the tree root show up under
/// Uncategorized). Each folder carries its descendant trait ids so choosing it covers everything
/// under that folder.
/// </summary>
internal static class TraitLensChoiceFactory
{
    /// <summary>
    /// Shared by every root-level key entry; it is read-only, so one instance suffices.
    /// </summary>
    private static readonly IReadOnlyList<string> UncategorizedPath = ["Uncategorized"];

    /// <summary>
    /// Walks the trait tree and produces one entry per key or folder found. Keys at the tree root (not
    /// under any folder) sit under <see cref="UncategorizedPath"/>. Each entry's descendant-id list is
    /// empty for keys; for folders it carries every key under the folder by id, plus every nested
    /// folder's id.
    /// </summary>
    public static List<TraitLensEntryModel> BuildEntries(TraitKeyFolder traitRoot, TraitLinkIndex linkIndex)
    {
        ArgumentNullException.ThrowIfNull(traitRoot);
        ArgumentNullException.ThrowIfNull(linkIndex);

        var entries = new List<TraitLensEntryModel>();
        foreach (var traitItem in traitRoot.Items.Items)
        {
            if (traitItem is TraitKeyFolder folder)
            {
                // Built before the walk so the folder entry precedes its contents; ids from all
                // depths are gathered, e.g. a folder with two keys and one subfolder holding one
                // key yields four ids.
                var descendantIds = folder.GetAllTraitKeys()
                    .Select(descendantKey => descendantKey.Id.Value)
                    .Concat(folder.GetAllFolders().Select(descendantFolder => descendantFolder.Id.Value))
                    .ToList();
                var hasLinks = linkIndex.EdgesForFolder(folder.Id.Value).Count > 0;
                entries.Add(new TraitLensEntryModel(
                    folder.Id.Value, TraitLensEntryKind.Folder, folder.Name,
                    [folder.Name], descendantIds, hasLinks));
                // Top-level folders start the recursion with their own name as the path, so their
                // direct keys are grouped under that folder rather than under Uncategorized.
                Walk(folder, [folder.Name], entries, linkIndex);
            }
            else if (traitItem is TraitKey key)
            {
                var hasLinks = linkIndex.EdgesForKey(key.Id.Value).Count > 0;
                entries.Add(new TraitLensEntryModel(
                    key.Id.Value, TraitLensEntryKind.Key, key.Name, UncategorizedPath, [], hasLinks));
            }
        }
        return entries;
    }

    private static void Walk(
        TraitKeyFolder folder,
        IReadOnlyList<string> pathForItemsHere,
        List<TraitLensEntryModel> models,
        TraitLinkIndex linkIndex)
    {
        foreach (var traitItem in folder.Items.Items)
        {
            switch (traitItem)
            {
                // Keys carry an empty descendant list since they have nothing nested below.
                case TraitKey key:
                {
                    var hasLinks = linkIndex.EdgesForKey(key.Id.Value).Count > 0;
                    models.Add(new TraitLensEntryModel(
                        key.Id.Value, TraitLensEntryKind.Key, key.Name, pathForItemsHere, [], hasLinks));
                    break;
                }

                case TraitKeyFolder subFolder:
                {
                    // The child path is a new list built from the parent's, so sibling folders
                    // never share or alter one another's path; a key inside folder B inside A gets
                    // ["A", "B"].
                    var walkNextPath = pathForItemsHere.Append(subFolder.Name).ToList();
                    var descendantIds = subFolder.GetAllTraitKeys()
                        .Select(descendantKey => descendantKey.Id.Value)
                        .Concat(subFolder.GetAllFolders().Select(descendantFolder => descendantFolder.Id.Value))
                        .ToList();
                    var hasLinks = linkIndex.EdgesForFolder(subFolder.Id.Value).Count > 0;
                    models.Add(new TraitLensEntryModel(
                        subFolder.Id.Value, TraitLensEntryKind.Folder, subFolder.Name,
                        walkNextPath, descendantIds, hasLinks));
                    // Recursion runs after the subfolder's own entry is added, keeping a
                    // depth-first order where each folder is followed by everything under it.
                    Walk(subFolder, walkNextPath, models, linkIndex);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the entries and reconciles them into the on-screen list by entity id, so choices
    /// with a matching id are updated in place and new ids get a fresh choice wired to the change
    /// callback.
    /// </summary>
    public static void Sync(
        ObservableCollection<TraitLensChoice> choices,
        TraitKeyFolder traitRoot,
        TraitLinkIndex linkIndex,
        Action onChanged) =>
        CollectionSync.ReconcileById(
            choices, BuildEntries(traitRoot, linkIndex), entry => entry.EntityId, choice => choice.EntityId,
            entry => new TraitLensChoice(
                entry.EntityId, entry.Kind, entry.Name, entry.GroupPath, entry.DescendantEntityIds,
                onChanged, entry.HasLinks),
            (entry, choice) => choice.Sync(entry));
}
