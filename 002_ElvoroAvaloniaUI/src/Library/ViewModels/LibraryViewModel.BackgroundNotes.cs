using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore;
using Elvoro.Commands.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.Assets;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Assets;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Scenes;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.ViewModels;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Commands.AppDomain.Library.Conversion;

namespace Elvoro.AvaloniaUI.Library.ViewModels;

public partial class LibraryViewModel : UndoableViewModelBase, Elvoro.AvaloniaUI.Writer.IBackgroundNoteReferenceCatalog, Elvoro.AvaloniaUI.Workspace.ViewModels.IHistoryViewModel, Elvoro.AvaloniaUI.Effects.IAmbientRendererSource, Elvoro.AvaloniaUI.Writer.Panels.IEditorPanelReferenceCatalog, IReorderTarget, IFocusSceneSwitchHost
{
    /// <summary>
    /// Resolves the artwork folder a create command should target from the node the user is near, and where
    /// inside that folder the new item belongs. Returns no target away from the artwork rows.
    /// </summary>
    /// <remarks>
    /// Acting on the artwork section header always targets the user's designated root, so the designated
    /// root stays reachable even once sibling folders exist.
    /// </remarks>
    private (Elvoro.AppDomain.Library.Assets.AssetFolder Parent, Elvoro.AppDomain.Library.Assets.AssetFolder UndoRoot, AssetKind Kind, int? Index)? ResolveAssetFolderInsertTarget(LibraryNodeViewModel node) {
        switch (node) {
            case AssetFolderNodeViewModel folderNode:
                // A null index leaves the position inside the folder to the command.
                return (Manager.RootFor(folderNode.Folder.Kind), folderNode.Folder, folderNode.Folder.Kind, null);
            case AssetNodeViewModel assetNode when Manager.FindContainingAssetFolder(assetNode.Asset.Id.Value) is { } containingFolder:
                // Adding 1 puts the new item right after the selected asset; an asset at index 2
                // gives an insert index of 3.
                return (Manager.RootFor(assetNode.Asset.Kind), containingFolder, assetNode.Asset.Kind, containingFolder.Items.Items.IndexOfById(assetNode.Asset.Id.Value) + 1);
            // An asset that sits in no folder falls back to the root for its kind, with no index.
            case AssetNodeViewModel assetNode:
                return (Manager.RootFor(assetNode.Asset.Kind), Manager.RootFor(assetNode.Asset.Kind), assetNode.Asset.Kind, null);
            // The artwork header and the icons header each map to a fixed root and kind, whatever
            // sibling folders exist.
            case GroupNodeViewModel { Id: var groupId } when groupId == AssetsGroupId:
                return (Manager.ImageAssetRoot, Manager.ImageAssetRoot, AssetKind.Image, null);
            case GroupNodeViewModel { Id: var groupId } when groupId == IconsGroupId:
                return (Manager.IconAssetRoot, Manager.IconAssetRoot, AssetKind.Icon, null);
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves the story-location branch a create command should target. A location row picks its own
    /// branch, a scene picks the branch that owns it, and acting on the locations header targets the
    /// active Location Set's root.
    /// </summary>
    private (SceneFolder CatalogRoot, SceneFolder Parent, int? Index)? ResolveSceneFolderInsertTarget(LibraryNodeViewModel node) {
        switch (node) {
            case SceneFolderNodeViewModel folderNode: {
                var folder = folderNode.Folder;
                // A location folder that sits under no known root gives no target, so the command
                // is not offered there.
                var owningRoot = FindOwningSceneRoot(folder.Id.Value);
                if (owningRoot is null)
                    return null;
                return (owningRoot, folderNode.Folder, null);
            }
            // Both lookups must succeed; a scene with a containing folder but no owning root falls
            // through to the default case.
            case SceneNodeViewModel sceneNode when Manager.FindContainingSceneFolder(sceneNode.Scene.Id.Value) is { } containingFolder
                && FindOwningSceneRoot(sceneNode.Scene.Id.Value) is { } owningRoot:
                return (owningRoot, containingFolder, containingFolder.Items.Items.IndexOfById(sceneNode.Scene.Id.Value) + 1);
            case GroupNodeViewModel { Id: var groupId } when groupId == StoryPositionGroupId:
                // The locations header targets the active Location Set's root, not the root that
                // holds the selected row.
                return (ActiveSceneCatalogRoot, ActiveSceneCatalogRoot, null);
            default:
                return null;
        }
    }

    /// <summary>
    /// Resolves the background-note branch a create command should target. A directory row picks its own
    /// branch, a note picks the branch that owns it, and acting on the Background Notes header targets
    /// the designated real root.
    /// </summary>
    private (BackgroundNoteFolder CatalogRoot, BackgroundNoteFolder Parent, int? Index)? ResolveBackgroundNoteFolderInsertTarget(LibraryNodeViewModel node) {
        switch (node) {
            // A directory row counts only while the manager can still find its folder, so stale
            // rows give no target.
            case BackgroundNoteFolderNodeViewModel folderNode
                when Manager.FindBackgroundNoteFolder(folderNode.Folder.Id) is not null:
                return (Manager.BackgroundNoteRoot, folderNode.Folder, null);
            case BackgroundNoteNodeViewModel noteNode when Manager.FindContainingBackgroundNoteFolder(noteNode.Note.Id.Value) is { } containingFolder:
                // Adding 1 puts the new note right after the selected note.
                return (Manager.BackgroundNoteRoot, containingFolder, containingFolder.Items.Items.IndexOfById(noteNode.Note.Id.Value) + 1);
            case GroupNodeViewModel { Id: var groupId } when groupId == BackgroundNotesGroupId:
                return (Manager.BackgroundNoteRoot, Manager.BackgroundNoteRoot, null);
            default:
                return null;
        }
    }

    [RelayCommand]
    private void AddBackgroundNote(LibraryNodeViewModel node) {
        if (ResolveBackgroundNoteInsertAfter(node) is not (var catalogRoot, var parent, var insertIndex))
            return;
        // Each call makes a fresh id, so repeated adds never share a note identity.
        var note = new BackgroundNote(BackgroundNoteId.New(), "New Note");
        Execute(new BackgroundNoteAddFolderCommand(
            catalogRoot,
            parent,
            [note],
            RecycleBin,
            HasPersistedBackgroundNoteReferences,
            insertIndex));
        // The rename starts only after the add has run, so the node for the new note can be looked
        // up.
        BeginInlineRename(FindNode(note.Id.Value));
    }

    /// <summary>
    /// Structurally converts a scene into a background note. Any Workspace placements of the scene are
    /// retired first through the Workspace command route; if that retirement does not succeed, nothing
    /// is converted. Read-only inspection rows are ignored.
    /// </summary>
    [RelayCommand]
    private void ConvertSceneToBackgroundNote(LibraryNodeViewModel node) {
        // Read-only inspection rows and non-scene rows do nothing.
        if (node is not SceneNodeViewModel sceneNode || node.IsReadOnlyInspection)
            return;
        // Placements go first; if their retirement fails, the scene stays as it is and no Library
        // command runs.
        if (!RetireScenePlacements([sceneNode.Scene.Id]))
            return;
        Execute(new ConvertSceneToBackgroundNoteCommand(
            () => Manager,
            () => Manager.BackgroundNoteRoot,
            () => RecycleBin,
            _resolveAllWorkspaces,
            sceneNode.Scene.Id));
    }

    /// <summary>True when the row is a scene that is not a read-only inspection.</summary>
    public static bool CanConvertSceneToBackgroundNote(LibraryNodeViewModel node)
        => node is SceneNodeViewModel && !node.IsReadOnlyInspection;

    private bool RetireScenePlacements(IReadOnlyList<SceneId> sceneIds) {
        // The workspaces are read once, so every HasPlacements check sees the same list. The
        // commands keep the resolver and look the workspaces up again when they run.
        var workspaces = _resolveAllWorkspaces().ToList();
        var retirements = sceneIds
            .Where(sceneId => Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.RetireScenePlacementsCommand.HasPlacements(
                workspaces,
                sceneId))
            .Select(sceneId => (Command)new Elvoro.Commands.AppDomain.Workspace.Scenes.WorkspaceScenes.RetireScenePlacementsCommand(
                _resolveAllWorkspaces,
                sceneId))
            .ToList();
        // When no scene has placements, the method reports success without touching the Workspace
        // route, so conversion still works before that route is configured.
        if (retirements.Count == 0)
            return true;

        // The missing route is an error only when there is something to retire.
        var executeWorkspaceCommand = _executeWorkspaceCommand ?? throw new InvalidOperationException(
            "This Library view model has no Workspace command route, so it cannot retire scene placements. Composition must call " +
            nameof(ConfigureWorkspaceCommandRoute) + " before a conversion gesture can run.");
        // A single retirement is sent as it is. Several are wrapped so they form one step in the
        // Workspace history.
        var retirement = retirements.Count == 1 ? retirements[0] : new BatchCommand(retirements);
        // Retirement runs in the Workspace history. The conversion that follows runs in the
        // Library history.
        return executeWorkspaceCommand(retirement).Success;
    }

    /// <summary>
    /// Structurally converts one or more pin-free scene rows into backgrounds as a single undo unit.
    /// Placements are retired first through the same scene-add/remove history as direct
    /// curation; the conversion then runs once in Library-only history.
    /// </summary>
    [RelayCommand]
    private void ConvertScenesToBackgroundNotes(IReadOnlyList<LibraryNodeViewModel> nodes) {
        // An empty list or any row that is not a convertible scene stops the whole gesture, so no
        // row is converted on its own.
        if (nodes is not { Count: > 0 } || !CanConvertScenesToBackgroundNotes(nodes))
            return;
        var sceneNodes = nodes.OfType<SceneNodeViewModel>().ToList();
        // Placements for all the scenes are retired in one call; if that fails, none of the scenes
        // is converted.
        if (!RetireScenePlacements(sceneNodes.Select(node => node.Scene.Id).ToList()))
            return;
        // The lambdas read Manager, the note root and RecycleBin when the command runs, not when
        // it is built.
        var conversions = sceneNodes.Select(sceneNode =>
            (Command)new ConvertSceneToBackgroundNoteCommand(
                () => Manager,
                () => Manager.BackgroundNoteRoot,
                () => RecycleBin,
                _resolveAllWorkspaces,
                sceneNode.Scene.Id))
            .ToList();
        // Several conversions form one batch, so a single undo restores every converted scene.
        Execute(conversions.Count == 1
            ? conversions[0]
            : new BatchCommand(conversions));
    }

    /// <summary>True when there is at least one row and every row is a scene that is not a read-only inspection.</summary>
    public static bool CanConvertScenesToBackgroundNotes(IReadOnlyList<LibraryNodeViewModel> nodes)
        => nodes.Count > 0 && nodes.All(node => node is SceneNodeViewModel && !node.IsReadOnlyInspection);

    /// <summary>
    /// Structurally promotes a background note into a library scene at the Off-screen position.
    /// </summary>
    [RelayCommand]
    private void ConvertBackgroundNoteToScene(LibraryNodeViewModel node) {
        if (node is not BackgroundNoteNodeViewModel noteNode)
            return;
        // The target scene position is read when the command runs. No placement retirement happens
        // here, because a background note has no Workspace placements to remove.
        Execute(new ConvertBackgroundNoteToSceneCommand(
            () => Manager,
            () => Manager.OffScreenScenePosition,
            () => RecycleBin,
            _resolveAllWorkspaces,
            noteNode.Note.Id));
    }
}
