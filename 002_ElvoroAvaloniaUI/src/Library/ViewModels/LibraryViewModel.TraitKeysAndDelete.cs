/*
 * Decides where new background notes, trait keys and trait key folders go relative to the selected
 * tree node, and deletes nodes. Each resolver maps a node (null or a group header included) to a
 * destination folder plus an optional insert-after index, and returns null to cancel. The add
 * commands build a uniquely named item, run an undoable command, then start inline rename on the
 * new node found by id. Deletion either asks to mark items for deferred permanent destruction, or
 * recycles the node after retiring affected scene placements and shows an undo toast.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.FileExplorer;
using Elvoro.Commands.AppDomain.Library.Tags.LibraryManagerLevel;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, IBackgroundNoteReferenceCatalog, IHistoryViewModel, IAmbientRendererSource, IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// A null node or the background notes group header targets the root with no index. A note
    /// yields its containing folder and the slot after it: a note at index 2 gives 3. A folder node
    /// targets itself only while the manager can still find it. DropFolder is always the root.
    /// </summary>
    private (BackgroundNoteFolder DropFolder, BackgroundNoteFolder DestFolder, int? InsertAfter)? ResolveBackgroundNoteInsertAfter(LibraryNodeViewModel? node) =>
        node switch
        {
            null => (Manager.BackgroundNoteRoot, Manager.BackgroundNoteRoot, null),
            GroupNodeViewModel { Id: var groupId } when groupId == BackgroundNotesGroupId => (Manager.BackgroundNoteRoot, Manager.BackgroundNoteRoot, null),
            BackgroundNoteNodeViewModel noteNode => Manager.FindContainingBackgroundNoteFolder(noteNode.Note.Id.Value) is { } noteFolder
                ? (Manager.BackgroundNoteRoot, noteFolder, noteFolder.Items.Items.IndexOfById(noteNode.Note.Id.Value) + 1)
                : null,
            BackgroundNoteFolderNodeViewModel folderNode => Manager.FindBackgroundNoteFolder(folderNode.Folder.Id) is not null
                ? (Manager.BackgroundNoteRoot, folderNode.Folder, null)
                : null,
            _ => null
        };

    /// <summary>
    /// True for any note or note folder node even if the resolver would later return null for it.
    /// </summary>
    public static bool CanAddBackgroundNote(LibraryNodeViewModel? node) =>
        node is BackgroundNoteFolderNodeViewModel or BackgroundNoteNodeViewModel ||
        (node is GroupNodeViewModel { Id: var rootId } && rootId == BackgroundNotesGroupId);

    /// <summary>
    /// Non-folder nodes fall through to ResolveTagInsertAfter. A tag folder becomes the
    /// destination, its owning root becomes the drop folder and its own Type is carried along; it
    /// returns null when no root owns the folder.
    /// </summary>
    private (TagFolder DropFolder, TagFolder DestFolder, TagType Type, int? InsertAfter)? ResolveTagFolderInsertTarget(LibraryNodeViewModel node)
    {
        if (node is not TagFolderNodeViewModel folder)
        {
            return ResolveTagInsertAfter(node);
        }

        var root = Manager.FindOwningRoot(folder.Folder.Id.Value);
        return root is null ? null : (root, folder.Folder, folder.Folder.Type, null);
    }

    [RelayCommand]
    private void AddTraitKey(LibraryNodeViewModel? node)
    {
        // A null resolution means the node cannot take a key, so nothing is added.
        if (ResolveTraitKeyInsertAfter(node) is not var (folder, insertAfter))
        {
            return;
        }

        // The name check runs across every trait key in the registry and ignores case, so an
        // existing "new key" forces a different name.
        var name = UniqueName("New Key", candidate => !Registry.TraitKeys.Items.Any(key => key.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)));
        var key = new TraitKey(TraitKeyId.New(), name, $"Enter {name}…");
        Execute(new AddTraitKeyCommand(Manager, RecycleBin, folder, key, HasRestorableTraitKeyReferences, insertAfter, NotifyDivertedToRecycleBin));
        // This runs after Execute so that the node for the new key id can be looked up.
        BeginInlineRename(FindNode(key.Id.Value));
    }

    /// <summary>
    /// A key node gives its containing folder and the slot after the key. A folder node gives that
    /// folder with InsertAfter set to its item count (4 items gives 4), but yields null if the
    /// folder has no containing folder.
    /// </summary>
    private (TraitKeyFolder Parent, int? InsertAfter)? ResolveTraitKeyInsertAfter(LibraryNodeViewModel? node) =>
        node switch
        {
            null => (Manager.TraitRoot, null),
            GroupNodeViewModel { Id: var groupId } when groupId == TraitKeysGroupId => (Manager.TraitRoot, null),
            TraitKeyNodeViewModel keyNode => Manager.FindContainingTraitKeyFolder(keyNode.Key.Id) is { } keyFolder
                ? (keyFolder, keyFolder.Items.Items.IndexOfById(keyNode.Key.Id.Value) + 1)
                : null,
            TraitKeyFolderNodeViewModel folderNode => Manager.FindContainingTraitKeyFolder(folderNode.Folder.Id) is null
                ? null
                : (folderNode.Folder, folderNode.Folder.Items.Items.Count),
            _ => null
        };

    /// <summary>
    /// Uses the same node cases as CanAddBackgroundNote, applied to the trait key kinds.
    /// </summary>
    public static bool CanAddTrait(LibraryNodeViewModel? node) =>
        node is TraitKeyFolderNodeViewModel or TraitKeyNodeViewModel ||
        (node is GroupNodeViewModel { Id: var rootId } && rootId == TraitKeysGroupId);

    [RelayCommand]
    private void AddTraitKeyFolder(LibraryNodeViewModel? node)
    {
        if (ResolveTraitKeyFolderInsertTarget(node) is not var (parentFolder, insertAfter))
        {
            return;
        }

        // Uniqueness is checked only against sibling folders in the parent, unlike key names,
        // which are checked registry-wide.
        var folder = new TraitKeyFolder(UniqueName("New Folder", candidate =>
            !parentFolder.Items.Items.OfType<TraitKeyFolder>().Any(existing => existing.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase))));
        Execute(new AddFolderCommand<ITraitKeyItem>(Manager.TraitRoot, parentFolder, [folder], insertAfter));
        BeginInlineRename(FindNode(folder.Id.Value));
    }

    /// <summary>
    /// Has the same arms as ResolveTraitKeyInsertAfter in a different order. The arms cannot
    /// overlap, so both give the same result.
    /// </summary>
    private (TraitKeyFolder DropFolder, int? InsertAfter)? ResolveTraitKeyFolderInsertTarget(LibraryNodeViewModel? node) =>
        node switch
        {
            null => (Manager.TraitRoot, null),
            GroupNodeViewModel { Id: var groupId } when groupId == TraitKeysGroupId => (Manager.TraitRoot, null),
            TraitKeyFolderNodeViewModel folderNode => Manager.FindContainingTraitKeyFolder(folderNode.Folder.Id) is null
                ? null
                : (folderNode.Folder, folderNode.Folder.Items.Items.Count),
            TraitKeyNodeViewModel keyNode => Manager.FindContainingTraitKeyFolder(keyNode.Key.Id) is { } keyFolder
                ? (keyFolder, keyFolder.Items.Items.IndexOfById(keyNode.Key.Id.Value) + 1)
                : null,
            _ => null
        };

    [RelayCommand]
    private async Task DeleteNode(LibraryNodeViewModel? node)
    {
        if (node is null)
        {
            return;
        }

        // If any ids are marked for deferred destruction, the confirmation replaces recycling
        // completely.
        var markIds = DestructionMarkIdsFor(node);
        if (markIds is { Count: > 0 })
        {
            await MarkForDeferredDestruction(markIds, "Permanently delete?", "Permanently delete");
            return;
        }

        // The summary and scene ids are collected before the command runs, while the node's
        // contents are still in the tree.
        var impactSummary = BuildRecycleImpactSummary(node);
        var affectedSceneIds = RecycleAffectedSceneIds(node);
        // If retiring placements fails, the whole delete is abandoned.
        if (affectedSceneIds is { Count: > 0 } && !RetireScenePlacements(affectedSceneIds))
        {
            return;
        }

        // A null command means there is nothing to delete.
        if (BuildDeleteCommand(node) is not { } command)
        {
            return;
        }

        var message = ComposeRecycleToastMessage(DescribeSingleNodeDelete(node), impactSummary);
        ExecuteDelete(command, message);
    }

    /// <summary>
    /// A single scene gives its own id. A non-root scene folder that is still inside a containing
    /// folder gives every nested scene. Anything else gives an empty list, which DeleteNode treats
    /// as nothing to retire.
    /// </summary>
    private IReadOnlyList<SceneId>? RecycleAffectedSceneIds(LibraryNodeViewModel node) =>
        node switch
        {
            SceneNodeViewModel sceneNode => [sceneNode.Scene.Id],
            SceneFolderNodeViewModel { IsSceneRoot: false } folderNode when Manager.FindContainingSceneFolder(folderNode.Folder.Id.Value) is not null =>
                folderNode.Folder.GetAllOfType<SceneData>().Select(scene => scene.Id).ToList(),
            _ => []
        };

    private void ExecuteDelete(Command command, string message)
    {
        // An unchanged undo sequence after Execute means the command recorded no undo entry, so no
        // toast is shown.
        var before = CommandManager.NextUndoSequence;
        Execute(command);
        var after = CommandManager.NextUndoSequence;

        if (after == before)
        {
            return;
        }

        // The callback passed to the toast refreshes the tree and raises history change
        // notifications.
        DeleteUndoToast.Show(StatusNotifications, CommandManager, message, () =>
        {
            Refresh();
            NotifyHistoryChanged();
        });
    }
}
