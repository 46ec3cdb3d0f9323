/*
 * Turns Library drag-and-drop reorders into move commands for four trees: tags, scenes, background
 * notes and trait keys. ResolveTraitKeyPlacement maps a trait drop target to a destination folder
 * and gap index, and SiblingGap turns an anchor row plus Before/After into such a gap. Each Build
 * method then finds the dragged items' parent, takes the first and last items of the dragged
 * sibling block, and refuses moves that would nest a block inside itself. It then asks
 * FolderReorderResolver for the final index. Any failed lookup or check returns null, which stands
 * for a no-op rather than an error.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, Elvoro.AvaloniaUI.Writer.IBackgroundNoteReferenceCatalog, IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, Elvoro.AvaloniaUI.Writer.Panels.IEditorPanelReferenceCatalog, Elvoro.AvaloniaUI.Shared.Reordering.IReorderTarget, Elvoro.AvaloniaUI.Library.ViewModels.Editing.IFocusSceneSwitchHost
{
    /// <summary>
    /// Resolves a Library drop onto the Trait Keys group, a key folder or a key
    /// to the destination folder and the insert index, or null when the target
    /// is none of these.
    /// </summary>
    private (TraitKeyFolder Destination, int AnchorIndex)? ResolveTraitKeyPlacement(Guid targetId, ReorderPlacement placement)
    {
        if (targetId == TraitKeysGroupId)
        {
            // A drop on the Trait Keys group header appends at the end of the root: with 3 root
            // items the gap is 3.
            return (Manager.TraitRoot, Manager.TraitRoot.Items.Items.Count);
        }

        switch (FindNode(targetId))
        {
            case TraitKeyFolderNodeViewModel folderTarget:
                if (placement == ReorderPlacement.Into)
                {
                    // A drop into a folder's row always means put it into that folder.
                    return (folderTarget.Folder, folderTarget.Folder.Items.Items.Count);
                }

                // Before/After on a folder row places the item beside that folder, so the gap is
                // computed in the folder's own parent rather than inside it.
                var sibling = Manager.FindContainingTraitKeyFolder(folderTarget.Folder.Id);
                // If no containing folder is found for the target folder, the drop is not resolved
                // and null is returned.
                return sibling is null
                    ? null
                    : (sibling, SiblingGap(sibling.Items.Items, folderTarget.Folder.Id.Value, placement));
            case TraitKeyNodeViewModel keyTarget:
                var keyFolder = Manager.FindContainingTraitKeyFolder(keyTarget.Key.Id);
                // A key can't contain anything, so every drop on a key row is placed as a sibling
                // gap in the key's parent folder.
                return keyFolder is null
                    ? null
                    : (keyFolder, SiblingGap(keyFolder.Items.Items, keyTarget.Key.Id.Value, placement));
        }

        // Targets that are neither the group, a key folder nor a key, including ids with no node,
        // fall through to null.
        return null;
    }

    /// <summary>
    /// The row index that places something just after (<see cref="ReorderPlacement.After"/>)
    /// or just before (anything else) the given anchor within its parent's items.
    /// </summary>
    private static int SiblingGap<T>(IReadOnlyList<T> items, Guid anchorId, ReorderPlacement placement)
        where T : IUnique
    {
        // Example: an anchor at index 2 gives gap 3 for After and gap 2 for Before or Into.
        var anchorIndex = UniqueListSearch.IndexOfById(items, anchorId);
        return placement == ReorderPlacement.After ? anchorIndex + 1 : anchorIndex;
    }

    /// <summary>
    /// Resolves a Tags drop into a MoveFolderCommand&lt;ITagExplore&gt;, or null for no-op.
    /// A move into a tree of another tag type is refused.
    /// </summary>
    private Elvoro.Commands.AppDomain.FileExplorer.MoveFolderCommand<ITagExplore>? BuildTagReorder(
        IReadOnlyList<Guid> sourceIds, TagFolder destination, int gap)
    {
        // sourceIds must hold at least one id; only the first one is used to find the owning root
        // and parent, so the whole selection is assumed to share that parent.
        var source = sourceIds[0];
        var ownerRoot = Manager.FindOwningRoot(source);
        // Tag roots carry a Type, and moving between roots of different types is refused by
        // comparing the source root's Type with the destination's.
        if (ownerRoot is null || !ownerRoot.Type.Equals(destination.Type))
        {
            return null;
        }

        if (Manager.FindContainingFolder(source) is not { } sourceParent)
        {
            return null;
        }

        var (firstSource, lastSource) = SiblingBlock(sourceParent, sourceIds);

        // The cycle check takes the block bounds and the destination id, so dropping a folder into
        // itself or into one of its own descendants yields null.
        if (ExplorerUtils.BlockCreatesCycle<TagFolder, ITagExplore>(
                sourceParent.Items.Items, firstSource.Id, lastSource.Id, destination.Id.Value))
        {
            return null;
        }

        // The resolver is given both the source parent id and the destination id so it can handle
        // a move within the same folder; a null result means the drop changes nothing.
        var destinationIndex = Elvoro.AvaloniaUI.Shared.Reordering.FolderReorderResolver.ResolveDropIndex(
            sourceParent.Items.Items, sourceParent.Id.Value, destination.Id.Value,
            firstSource, lastSource, gap, convertSameFolderSlot: true);
        if (destinationIndex is null)
        {
            return null;
        }
        // The command receives the owning root found from the source, together with both folders,
        // the block bounds and the resolved index.
        return new Elvoro.Commands.AppDomain.FileExplorer.MoveFolderCommand<ITagExplore>(
            ownerRoot, sourceParent, destination, firstSource, lastSource, destinationIndex.Value);
    }

    /// <summary>
    /// Resolves a Scenes drop into a SceneDataMoveFolderCommand, or null for no-op.
    /// </summary>
    private Command? BuildSceneReorder(IReadOnlyList<Guid> sourceIds, SceneFolder destination, int gap)
    {
        var source = sourceIds[0];
        var sourceParent = Manager.FindContainingSceneFolder(source);
        // Owning roots are looked up for both the source and the destination so they can be
        // compared below.
        var dataRoot = FindOwningSceneRoot(source);
        var destinationRoot = FindOwningSceneRoot(destination.Id.Value);
        if (sourceParent is null || dataRoot is null || destinationRoot is null)
        {
            return null;
        }

        var (firstSource, lastSource) = ContiguousSiblingBlock(sourceParent.Items.Items, sourceIds);

        if (ExplorerUtils.BlockCreatesCycle<SceneFolder, ISceneExplore>(
                sourceParent.Items.Items, firstSource.Id, lastSource.Id, destination.Id.Value))
        {
            return null;
        }

        // A move across Scenes roots is refused.
        if (dataRoot.Id != destinationRoot.Id)
        {
            return null;
        }

        var sourceRelative = sourceParent.Items.Items;
        var destinationIndex = Elvoro.AvaloniaUI.Shared.Reordering.FolderReorderResolver.ResolveDropIndex(
            sourceRelative, sourceParent.Id.Value, destination.Id.Value,
            firstSource, lastSource, gap, convertSameFolderSlot: true);
        if (destinationIndex is null)
        {
            return null;
        }

        // The command is built on the source's data root, which the check above has shown to be
        // the destination's root as well.
        return new SceneDataMoveFolderCommand(
            dataRoot, sourceParent, destination, firstSource, lastSource, destinationIndex.Value);
    }

    /// <summary>Resolves a Background Notes drop into a BackgroundNoteMoveFolderCommand, or null for no-op.</summary>
    private BackgroundNoteMoveFolderCommand? BuildBackgroundNoteReorder(
        IReadOnlyList<Guid> sourceIds, BackgroundNoteFolder destination, int gap)
    {
        var source = sourceIds[0];
        // If the first dragged id has no containing folder, the drop does nothing.
        if (Manager.FindContainingBackgroundNoteFolder(source) is not { } sourceParent)
        {
            return null;
        }

        var (firstSource, lastSource) = ContiguousSiblingBlock(sourceParent.Items.Items, sourceIds);

        if (ExplorerUtils.BlockCreatesCycle<BackgroundNoteFolder, IBackgroundNoteExplore>(
                sourceParent.Items.Items, firstSource.Id, lastSource.Id, destination.Id.Value))
        {
            return null;
        }

        var destinationIndex = Elvoro.AvaloniaUI.Shared.Reordering.FolderReorderResolver.ResolveDropIndex(
            sourceParent.Items.Items, sourceParent.Id.Value, destination.Id.Value,
            firstSource, lastSource, gap, convertSameFolderSlot: true);
        if (destinationIndex is null)
        {
            return null;
        }
        // Background notes are moved under Manager.BackgroundNoteRoot, with no per-source root
        // lookup or cross-root check here.
        return new BackgroundNoteMoveFolderCommand(
            Manager.BackgroundNoteRoot, sourceParent, destination, firstSource, lastSource, destinationIndex.Value);
    }

    /// <summary>
    /// Resolves a Traits drop into a MoveFolderCommand&lt;ITraitKeyItem&gt;, or null for
    /// no-op. The dragged key or key folder's parent is looked up in the Trait Keys tree.
    /// </summary>
    private Elvoro.Commands.AppDomain.FileExplorer.MoveFolderCommand<ITraitKeyItem>? BuildTraitKeyReorder(
        IReadOnlyList<Guid> sourceIds, TraitKeyFolder destination, int gap)
    {
        TraitKeyFolder? sourceParent;

        // The parent is found through the dragged node's view model, because keys and key folders
        // expose their ids through different properties (Key.Id and Folder.Id).
        LibraryNodeViewModel? sourceNodeForOwner = FindNode(sourceIds[0]);
        if (sourceNodeForOwner is TraitKeyNodeViewModel keyNode)
        {
            sourceParent = Manager.FindContainingTraitKeyFolder(keyNode.Key.Id);
        }
        else if (sourceNodeForOwner is TraitKeyFolderNodeViewModel folderNode)
        {
            sourceParent = Manager.FindContainingTraitKeyFolder(folderNode.Folder.Id);
        }
        else
        {
            // Any other node type, or an id with no node, leaves the parent null and ends the
            // reorder as a no-op.
            sourceParent = null;
        }
        if (sourceParent is null)
        {
            return null;
        }

        // The block is taken from the parent's items, so its first and last entries bound the
        // range that the command moves.
        var (firstSource, lastSource) = ContiguousSiblingBlock(sourceParent.Items.Items, sourceIds);

        // A destination inside the moved block's own subtree is refused.
        if (ExplorerUtils.BlockCreatesCycle<TraitKeyFolder, ITraitKeyItem>(
                sourceParent.Items.Items,
                firstSource.Id,
                lastSource.Id,
                destination.Id.Value))
        {
            return null;
        }

        var destinationIndex = Elvoro.AvaloniaUI.Shared.Reordering.FolderReorderResolver.ResolveDropIndex(
            sourceParent.Items.Items, sourceParent.Id.Value, destination.Id.Value,
            firstSource, lastSource, gap, convertSameFolderSlot: true);
        if (destinationIndex is null)
        {
            return null;
        }
        // Trait key moves always run against Manager.TraitRoot, which is also the root used by
        // ResolveTraitKeyPlacement for drops on the group header.
        return new Elvoro.Commands.AppDomain.FileExplorer.MoveFolderCommand<ITraitKeyItem>(
            Manager.TraitRoot, sourceParent, destination,
            firstSource, lastSource, destinationIndex.Value);
    }
}
