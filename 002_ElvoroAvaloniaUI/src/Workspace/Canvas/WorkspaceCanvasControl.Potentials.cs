/*
 * Runs the potentials flyout of the workspace canvas, plus Escape handling, the debug chrome
 * toggle, world-point lookups and test hooks. OpenPotentialsFlyout builds a WorkspacePotentialsVm,
 * fills it through RefreshPotentialsEntries, publishes it as PaneViewModel.ActivePotentials and
 * opens the popup; closing the popup clears ActivePotentials again. Each entry's actions capture
 * only the scene and potential ids, so every action looks the scene up again in the live
 * workspace. Swap, remove and reorder run a command through Execute and rebuild the entries only
 * when it succeeds. HookPotentialsFlyout must run before opening, or the popup field stays null
 * and opening does nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Shared.Flyouts;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Structures.Tracks;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// Returns null when no keyboard cursor is set, otherwise its lane and position as a plain
    /// tuple.
    /// </summary>
    internal (LaneId laneId, int position)? KeyboardCursorForTests
        => _keyboardCursor is { } c ? (c.LaneId, c.Position) : null;

    internal int SceneClipboardCountForTests => _sceneClipboard?.Count ?? 0;

    /// <summary>
    /// Succeeds only when exactly one scene is selected and that id still resolves to a scene in
    /// the workspace; otherwise it returns false and opens nothing.
    /// </summary>
    private bool TryOpenSceneFieldsEditorForSelection()
    {
        var vm = PaneViewModel;
        if (vm is null || vm.SelectedSceneIds.Count != 1)
            return false;

        var sceneId = vm.SelectedSceneIds.Single();
        var scene = vm.Workspace.GetAllScenes().FirstOrDefault(scene => scene.Id == sceneId);
        if (scene is null)
            return false;

        OpenSceneFieldsEditor(scene);
        return true;
    }

    /// <summary>
    /// Escape unwinds in stages. One press cancels any gesture, region selection and placement tool
    /// together. The selection is cleared only by a press that cancelled nothing else. Example:
    /// with a placement tool active and scenes selected, the first press clears the tool and the
    /// second clears the selection. Returns false when there was nothing to do.
    /// </summary>
    private bool HandleEscape()
    {
        if (PaneViewModel is null)
            return false;

        // Cancel an in-flight gesture first.
        bool cancelled = _workspaceLayer.CancelActiveInteraction();

        // Then clear selection / placement tool.
        if (_workspaceLayer.HasRegionSelection || _pendingRegionSpan is not null)
        {
            // Also runs when a region span is still pending and not yet held by the layer.
            CancelRegionSelection();
            cancelled = true;
        }

        if (PaneViewModel.PlacementTool != WorkspacePlacementTool.None)
        {
            PaneViewModel.ClearPlacementTool();
            // The layer keeps its own copy of the tool, so both copies are reset to stay in step.
            _workspaceLayer.PlacementTool = WorkspacePlacementTool.None;
            cancelled = true;
        }

        if (cancelled)
            return true;

        // A connection selection lives on the layer rather than the pane view model, so both are
        // checked.
        if (!PaneViewModel.HasWorkspaceSelection && _workspaceLayer.SelectedConnectionId is null)
            return false;

        ClearWorkspaceSelection();
        return true;
    }

    private bool ToggleDebugChrome()
    {
        if (PaneViewModel is null)
            return false;

        // The pane view model's flag is flipped first, and the layer copies the result.
        PaneViewModel.WorkspaceDebugOverlayVisible = !PaneViewModel.WorkspaceDebugOverlayVisible;
        _workspaceLayer.DebugChromeVisible = PaneViewModel.WorkspaceDebugOverlayVisible;
        return true;
    }

    /// <summary>
    /// Returns the nearest item of the given type to the world point, as found
    /// by the workspace layer.
    /// </summary>
    public TItem? FindNearest<TItem>(Point world) where TItem : GridIdentity
        => _workspaceLayer.FindNearest<TItem>(world.X, world.Y);

    /// <summary>
    /// Returns the item of the given type at the world point, as found by the
    /// workspace layer.
    /// </summary>
    public TItem? ItemAt<TItem>(Point world) where TItem : GridIdentity
        => _workspaceLayer.ItemAt<TItem>(world.X, world.Y);

    /// <summary>
    /// With no camera, screen and world coordinates are treated as the same.
    /// </summary>
    public Point ScreenToWorld(Point screenPoint)
        => Camera != null ? Camera.ScreenToWorld(screenPoint) : screenPoint;

    internal bool DispatchLeftPressForTests(double worldX, double worldY, int clickCount, KeyModifiers modifiers = KeyModifiers.None)
        => DispatchLeftPressCore(worldX, worldY, clickCount, modifiers);

    internal void OnEmptyClickReleaseForTests() => OnEmptyClickRelease();

    // ------------------------------------------------------------------
    // Potentials flyout
    // ------------------------------------------------------------------

    private void HookPotentialsFlyout()
    {
        // Stays null if the control has no popup by this name, and OpenPotentialsFlyout then
        // returns early.
        _potentialsPopup = this.FindControl<Popup>("WorkspacePotentialsPopup");
        if (_potentialsPopup != null)
        {
            // However the popup closes, ActivePotentials is cleared, so the pane never keeps a
            // list for a closed flyout.
            _potentialsPopup.Closed += (_, _) => ClosePotentialsFlyout();
        }

        var list = this.FindControl<ListBox>("WorkspacePotentialList");
        if (list != null)
        {
            _potentialList = list;
            list.AddHandler(PointerPressedEvent, OnPotentialListRightClickPointerPressed, RoutingStrategies.Bubble);
            // The context handler listens on both tunnel and bubble routes. Once it marks the
            // event handled in the tunnel pass, the bubble pass does not call it again.
            list.AddHandler(ContextRequestedEvent, OnPotentialListContextRequested, RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
        }
    }

    // Right-presses on the list are marked handled so they do not reach the ListBox.
    private static void OnPotentialListRightClickPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only right-button presses are swallowed; left presses still reach the list.
        if (sender is Control listControl
            && e.GetCurrentPoint(listControl).Properties.IsRightButtonPressed)
        {
            e.Handled = true;
        }
    }

    private void OnPotentialListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        var list = _potentialList;
        if (list is null)
            return;

        // Finds the entry view model by walking the DataContexts of the event source's ancestors.
        // A click outside any row yields null and shows no menu.
        var row = VisualTreeSearch.FindAncestorDataContext<WorkspacePotentialEntryVm>(e.Source);
        if (row is null || !row.HasRemove)
            return;

        var items = new List<Control>
        {
            ContextFlyouts.Item("Open in Library", row.OpenInLibraryCommand),
            ContextFlyouts.Item("Open in window", row.OpenInWindowCommand),
            new Separator(),
            ContextFlyouts.Item("Remove potential", row.RemoveCommand)
        };

        // The event is marked handled only when a menu was actually shown, so other handlers still
        // see it otherwise.
        if (ContextFlyouts.Show(list, items) is not null)
            e.Handled = true;
    }

    private void OpenPotentialsFlyout(WorkspaceScene scene)
    {
        if (PaneViewModel is null || _potentialsPopup is null)
            return;

        // Ends any hover on the canvas before the popup covers it.
        _workspaceLayer.HandleHoverEnd();

        // The reorder callbacks capture the id rather than the scene object, so each call works on
        // the current workspace state.
        var sceneId = scene.Id;
        var vm = new WorkspacePotentialsVm(
            (draggedIds, targetId, placement) => CanReorderPotentials(sceneId, draggedIds, targetId, placement),
            (draggedIds, targetId, placement) => ReorderPotentials(sceneId, draggedIds, targetId, placement)
        );
        RefreshPotentialsEntries(vm, sceneId);

        // The view model is published on the pane before the popup is opened.
        PaneViewModel.ActivePotentials = vm;
        _potentialsPopup.IsOpen = true;
    }

    private void ClosePotentialsFlyout()
    {
        if (PaneViewModel != null)
        {
            PaneViewModel.ActivePotentials = null;
        }
    }

    private void RefreshPotentialsEntries(WorkspacePotentialsVm vm, WorkspaceSceneId sceneId)
    {
        // Re-pulls the snapshot from the live scene so swap / remove keep the
        // entries pane in sync without rebuilding the whole flyout VM.
        vm.Entries.Clear();

        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        var data        = scene.Scene.Data;
        var currentSnip = SummarySnippet(data.Summary);
        // The current scene's snapshot is captured once and compared with each potential. The row
        // label joins the difference labels with "; ", or reads "No differences." when there are
        // none.
        var currentSnapshot = Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneComparisonSnapshotFactory.Capture(data);

        foreach (var pot in data.Potentials.Items)
        {
            string title = string.IsNullOrWhiteSpace(pot.Data.Title) ? "Untitled version" : pot.Data.Title;
            string snip  = SummarySnippet(pot.Data.Summary);
            var structureDiff = Elvoro.Core.DomainLogic.Scenes.SceneStructureComparison.Compare(
                currentSnapshot,
                Elvoro.AppDomain.Workspace.Items.Scenes.Data.SceneComparisonSnapshotFactory.Capture(pot.Data));
            string structureSummary = structureDiff.Count == 0
                ? "No differences."
                : string.Join("; ", structureDiff.Select(difference => difference.Label));

            // Copied into a local so each entry's lambdas capture their own potential id.
            var potentialId = pot.Id;
            // Selecting an entry's comparison closes the comparisons of all other entries, leaving
            // only the one just opened.
            vm.Entries.Add(new WorkspacePotentialEntryVm(
                id: potentialId.Value,
                title: title,
                currentSummary: currentSnip,
                summary: snip,
                comparisonLabel: structureSummary,
                open: () => OpenPotentialEditor(sceneId, potentialId),
                openInLibrary: () => OpenPotentialInLibrary(sceneId, potentialId),
                openInWindow: () => OpenPotentialInWindow(sceneId, potentialId),
                swap: () => SwapPotential(vm, sceneId, potentialId),
                remove: () => RemovePotential(vm, sceneId, potentialId),
                comparisonOpened: opened => CloseOtherPotentialComparisons(vm, opened)));
        }
    }

    private void OpenPotentialEditor(WorkspaceSceneId sceneId, PotentialSceneId potentialId)
    {
        if (PaneViewModel is null)
            return;

        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        // A potential removed since the row was built has no match, and the method returns without
        // acting.
        var sceneDataForPotential = scene.Scene.Data.Potentials.Items.FirstOrDefault(p => p.Id == potentialId);
        
        if (sceneDataForPotential is null)
            return;

        // The editor is requested for the potential's own scene data id, not for the workspace
        // scene.
        PaneViewModel.RequestEditSceneData(sceneDataForPotential.Data.Id);

        // Close the flyout so the user lands on the editor.

        if (_potentialsPopup != null)
            _potentialsPopup.IsOpen = false;
    }

    private void OpenPotentialInLibrary(WorkspaceSceneId sceneId, PotentialSceneId potentialId)
    {
        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        var potential = scene.Scene.Data.Potentials.Items.FirstOrDefault(p => p.Id == potentialId);
        if (potential is null)
            return;
        // Needs the top-level's DataContext to be the main window view model, and does nothing
        // otherwise.
        if (TopLevel.GetTopLevel(this)?.DataContext is not MainWindowViewModel shell)
            return;

        // The library is initialized before navigating, and the shell switches to its section
        // afterwards.
        shell.Library.EnsureInitialized();
        shell.Library.NavigateToScene(potential.Data.Id.Value);
        shell.ActiveSection = "Library";
        if (_potentialsPopup != null)
            _potentialsPopup.IsOpen = false;
    }

    private void OpenPotentialInWindow(WorkspaceSceneId sceneId, PotentialSceneId potentialId)
    {
        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        var potential = scene.Scene.Data.Potentials.Items.FirstOrDefault(p => p.Id == potentialId);
        if (potential is null)
            return;
        if (TopLevel.GetTopLevel(this)?.DataContext is not MainWindowViewModel shell)
            return;

        // The writer opens windowed. Unlike the editor and library actions, this action leaves the
        // popup open.
        var editor = shell.Library.GetOrCreateSceneEditor(potential.Data, out _);
        shell.Library.WriterService.OpenWriter(editor.Draft, this, fullscreen: false);
    }

    /// <summary>
    /// Entries are matched by Guid id; every entry except the opened one has its comparison closed.
    /// </summary>
    private static void CloseOtherPotentialComparisons(WorkspacePotentialsVm potentials, Guid openedId)
    {
        foreach (var entry in potentials.Entries)
        {
            if (entry.Id != openedId)
                entry.IsComparisonOpen = false;
        }
    }

    /// <summary>
    /// Returns null when there is no pane or when no scene in the workspace has this id.
    /// </summary>
    private WorkspaceScene? ResolvePotentialsScene(WorkspaceSceneId sceneId)
    {
        var vm = PaneViewModel;
        if (vm == null)
            return null;

        return vm.Workspace
            .GetAllScenes()
            .FirstOrDefault(candidate => candidate.Id == sceneId);
    }

    /// <summary>
    /// Example: "Line one\r\nLine two" becomes "Line one  Line two", with two spaces because \r and
    /// \n are each replaced. Text longer than 96 characters is cut to its first 96 plus an
    /// ellipsis, 97 characters in total.
    /// </summary>
    private static string SummarySnippet(string? summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return "No summary.";

        // Pull a one/two-line preview out of whatever the user wrote.
        // Capping at 96 chars keeps the rows scannable.
        var normalized = summary.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return normalized.Length <= 96 ? normalized : normalized[..96] + "…";
    }

    private void SwapPotential(WorkspacePotentialsVm vm, WorkspaceSceneId sceneId, PotentialSceneId potentialId)
    {
        if (PaneViewModel is null)
            return;

        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        var library = PaneViewModel.Library;
        if (library is null)
            return;

        var workspace  = PaneViewModel.Workspace;
        var ownerId    = scene.Scene.Data.Id;
        // Every workspace scene that shares this scene data id gets a DropIn entrance keyed by its
        // id's Guid. The map is passed to Execute with the command.
        var entrancesByScene = workspace.GetAllScenes()
            .Where(candidate => candidate.Scene.Data.Id == ownerId)
            .ToDictionary(
                candidate => candidate.Id.Value,
                _ => Entrance.DropIn());

        var recycle = PaneViewModel.LibraryRecycleBin;
        // The recycle bin is passed only when the pane has one; the two constructions differ only
        // in that argument.
        var cmd = recycle is null
            ? new Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials.SwapPotentialCommand(() => library, () => workspace, ownerId, potentialId)
            : new Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials.SwapPotentialCommand(() => library, () => workspace, ownerId, potentialId, () => recycle);
        // Entries are rebuilt only after a successful execute, so a failed swap leaves the list as
        // it was.
        if (!Execute(cmd, entrancesByScene))
            return;

        RefreshPotentialsEntries(vm, sceneId);
    }

    internal void OpenPotentialsFlyoutForTests(WorkspaceScene scene)
        => OpenPotentialsFlyout(scene);

    private void RemovePotential(WorkspacePotentialsVm vm, WorkspaceSceneId sceneId, PotentialSceneId potentialId)
    {
        var library = PaneViewModel?.Library;
        if (library is null)
            return;

        var scene = ResolvePotentialsScene(sceneId);
        if (scene is null)
            return;

        // PaneViewModel must be non-null here, because the library checked above was read from it.
        var recycle = PaneViewModel!.LibraryRecycleBin;
        var cmd = recycle is null
            ? new Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials.RemovePotentialCommand(() => library, scene.Scene.Data.Id, potentialId)
            : new Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials.RemovePotentialCommand(() => library, scene.Scene.Data.Id, potentialId, () => recycle);
        // As with swap, a failed command leaves the entries untouched.
        if (!Execute(cmd))
            return;

        RefreshPotentialsEntries(vm, sceneId);
    }

    /// <summary>
    /// Builds the shift command and asks CanExecute without running it. A null command counts as
    /// not allowed.
    /// </summary>
    private bool CanReorderPotentials(WorkspaceSceneId sceneId, IReadOnlyList<Guid> draggedIds, Guid targetId, Shared.Reordering.ReorderPlacement placement)
    {
        var command = BuildPotentialShift(sceneId, draggedIds, targetId, placement);
        return command is not null && command.CanExecute().Success;
    }

    private bool ReorderPotentials(WorkspaceSceneId sceneId, IReadOnlyList<Guid> draggedIds, Guid targetId, Shared.Reordering.ReorderPlacement placement)
    {
        if (PaneViewModel is null)
            return false;

        var command = BuildPotentialShift(sceneId, draggedIds, targetId, placement);
        if (command is null)
            return false;

        if (!Execute(command))
            return false;

        // ActivePotentials is read at this point, and the refresh is skipped if the flyout has
        // closed and cleared it.
        var vm = PaneViewModel.ActivePotentials;
        if (vm is not null)
            RefreshPotentialsEntries(vm, sceneId);

        return true;
    }
}
