/*
 * Finds every folder whose icon points at one of a set of asset ids and either counts those
 * folders or builds one ClearFolderIconCommand per folder. Collect gathers folders from the live
 * library roots, the registry's tags and types, the library recycle bin and, when an undo registry
 * is given, folder instances captured by undo history. Folders go into one set per folder kind.
 * Uses tests each folder's IconAssetId. Given the same library state and ids, CountReferences
 * returns the same number as the length of the list BuildScrubCommands builds, since both apply
 * Uses to the same sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.Commands.AppDomain.Library.Folders;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Structures.Trees;

namespace Elvoro.Commands.AppDomain.Recycle.Library;

internal static class FolderIconReferenceScrub
{
    /// <summary>
    /// Holds one set per folder kind, keyed by reference, so a folder instance reached through
    /// several paths (live tree, recycle bin, undo history) appears once. Distinct instances with
    /// equal contents stay separate.
    /// </summary>
    private sealed class Folders
    {
        public HashSet<ExploreFolder<ISceneExplore>> Scenes { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<ITagExplore>> Tags { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<ITagItem>> Traits { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<ITraitKeyItem>> TraitKeys { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<IBackgroundNoteExplore>> Notes { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<ILibraryDefinitionExplore>> Definitions { get; } = new(ReferenceEqualityComparer.Instance);
        public HashSet<ExploreFolder<IAssetExplore>> Assets { get; } = new(ReferenceEqualityComparer.Instance);
    }

    /// <summary>
    /// Sums, over all seven sets, the folders whose icon id is in targetIds. For example, if a
    /// scene folder with icon A sits in the live tree and is also captured by undo history,
    /// targetIds {A} gives 1, not 2.
    /// </summary>
    public static int CountReferences(LibraryManager library, RecycleBin libraryRecycle, IUndoHistoryRegistry undoHistoryRegistry, HashSet<Guid> targetIds)
    {
        var f = Collect(library, libraryRecycle, undoHistoryRegistry);
        return
            f.Scenes.Count(folder => Uses(folder, targetIds)) + f.Tags.Count(folder => Uses(folder, targetIds)) +
            f.Traits.Count(folder => Uses(folder, targetIds)) + f.TraitKeys.Count(folder => Uses(folder, targetIds)) +
            f.Notes.Count(folder => Uses(folder, targetIds)) + f.Definitions.Count(folder => Uses(folder, targetIds)) +
            f.Assets.Count(folder => Uses(folder, targetIds));
    }

    /// <summary>
    /// Emits clear commands set by set in a fixed kind order (scenes, tags, traits, trait keys,
    /// notes, definitions, assets); order within a set follows HashSet enumeration. A null
    /// undoHistoryRegistry skips undo-captured folders, and an empty targetIds yields an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<Command> BuildScrubCommands(LibraryManager library, RecycleBin libraryRecycle, IUndoHistoryRegistry? undoHistoryRegistry, HashSet<Guid> targetIds)
    {
        var f = Collect(library, libraryRecycle, undoHistoryRegistry);
        var commands = new List<Command>();
        commands.AddRange(Clear(f.Scenes, targetIds));
        commands.AddRange(Clear(f.Tags, targetIds));
        commands.AddRange(Clear(f.Traits, targetIds));
        commands.AddRange(Clear(f.TraitKeys, targetIds));
        commands.AddRange(Clear(f.Notes, targetIds));
        commands.AddRange(Clear(f.Definitions, targetIds));
        commands.AddRange(Clear(f.Assets, targetIds));
        return commands;
    }

    /// <summary>
    /// A folder with no icon (null IconAssetId) never matches.
    /// </summary>
    private static bool Uses<TItem>(ExploreFolder<TItem> folder, HashSet<Guid> targetIds) where TItem : class, IExplore
        => folder.IconAssetId is { } id && targetIds.Contains(id);

    /// <summary>
    /// Filtering is lazy; the caller's AddRange materialises it while the sets are unchanged.
    /// </summary>
    private static IEnumerable<Command> Clear<TItem>(IEnumerable<ExploreFolder<TItem>> folders, HashSet<Guid> targetIds) where TItem : class, IExplore
        => folders.Where(f => Uses(f, targetIds)).Select(f => (Command)new ClearFolderIconCommand<TItem>(f));

    /// <summary>
    /// Scene trees from the story, off-screen and potential positions share one set, as do the
    /// metric, marker and outcome definition roots, and the image and icon asset roots.
    /// </summary>
    private static Folders Collect(LibraryManager library, RecycleBin libraryRecycle, IUndoHistoryRegistry? undoHistoryRegistry)
    {
        var folders = new Folders();
        AddTree(library.StoryScenePosition, folders.Scenes);
        AddTree(library.OffScreenScenePosition, folders.Scenes);
        AddTree(library.PotentialScenePosition, folders.Scenes);
        foreach (var tagFolder in library.Tags.Items) AddTree(tagFolder, folders.Tags);
        AddTree(library.TraitRoot, folders.TraitKeys);
        AddTree(library.BackgroundNoteRoot, folders.Notes);
        foreach (var definitions in new[] { library.MetricRoot, library.MarkerRoot, library.OutcomeRoot }) AddTree(definitions, folders.Definitions);
        AddTree(library.ImageAssetRoot, folders.Assets);
        AddTree(library.IconAssetRoot, folders.Assets);
        foreach (var tag in library.Registry.Tags.Items) AddTree(tag.TraitFolder, folders.Traits);
        foreach (var type in library.Registry.Types.Items) AddTree(type.DefaultFolder, folders.Traits);
        // Recycled items that aren't folders, tags or tag types are ignored by AddRecycled.
        foreach (var recyclable in libraryRecycle.Items.Items) AddRecycled(folders, recyclable);

        // Without an undo registry, only live and recycled folders are considered.
        if (undoHistoryRegistry == null) return folders;
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<SceneFolder>()) AddTree(folder, folders.Scenes);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<TagFolder>()) AddTree(folder, folders.Tags);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<TraitFolder>()) AddTree(folder, folders.Traits);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<TraitKeyFolder>()) AddTree(folder, folders.TraitKeys);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<BackgroundNoteFolder>()) AddTree(folder, folders.Notes);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<LibraryDefinitionFolder>()) AddTree(folder, folders.Definitions);
        foreach (var folder in undoHistoryRegistry.EnumerateCapturedInstances<AssetFolder>()) AddTree(folder, folders.Assets);
        return folders;
    }

    /// <summary>
    /// Tags and tag types contribute their trait folder trees, matching how live registry entries
    /// are collected.
    /// </summary>
    private static void AddRecycled(Folders folders, object recyclable)
    {
        switch (recyclable)
        {
            case SceneFolder folder: AddTree(folder, folders.Scenes); break;
            case TagFolder folder: AddTree(folder, folders.Tags); break;
            case TraitFolder folder: AddTree(folder, folders.Traits); break;
            case TraitKeyFolder folder: AddTree(folder, folders.TraitKeys); break;
            case BackgroundNoteFolder folder: AddTree(folder, folders.Notes); break;
            case LibraryDefinitionFolder folder: AddTree(folder, folders.Definitions); break;
            case AssetFolder folder: AddTree(folder, folders.Assets); break;
            case BaseTag tag: AddTree(tag.TraitFolder, folders.Traits); break;
            case TagType type: AddTree(type.DefaultFolder, folders.Traits); break;
        }
    }

    /// <summary>
    /// Walks a folder tree depth-first, adding each folder to the set.
    /// </summary>
    private static void AddTree<TFolder, TItem>(TFolder root, HashSet<ExploreFolder<TItem>> into) where TFolder : ExploreFolder<TItem> where TItem : class, IExplore
    {
        // A folder already in the set stops the walk here, so a subtree reached twice is not
        // walked again and the walk cannot loop forever on a cyclic tree.
        if (!into.Add(root)) return;
        // Only children of type TFolder, which is inferred from the caller's root argument, are
        // descended into. Non-folder items and folders of other types are skipped.
        foreach (var child in root.Items.Items.OfType<TFolder>()) AddTree(child, into);
    }
}
