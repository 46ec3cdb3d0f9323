/*
 * Connects the workspace canvas to its view model and carries out timestamp edits and search
 * reveals. Attaching a view model wires settings, theme, mutation, selection, toolbar and
 * search-reveal events to the workspace layer and pushes the current state into it; detaching
 * removes those handlers and closes popups. Timestamp resize and shift checks build the matching
 * command and only call CanExecute, while completed edits go through Execute. Execute brackets the
 * command manager call with local-mutation markers, then refreshes the layer, history and
 * projection. A search reveal selects the found item, takes its world bounds and animates the
 * camera so that item sits at the viewport center.
 */
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Commands.AppDomain.Workspace.Lanes;
using Elvoro.Commands.AppDomain.Workspace.Timestamps;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    /// <summary>
    /// The resize command is built here only to ask CanExecute, so nothing is changed. A zero delta
    /// is rejected before any command is made. A failure gives a generic text when the error is
    /// null, the error type with "command has no work" when its message is blank, and otherwise the
    /// type and message.
    /// </summary>
    private SceneDropValidation CanResizeTimestamp(Timestamp timestamp, int sizeDelta, bool left)
    {
        if (PaneViewModel is null) return SceneDropValidation.Invalid("no workspace view model");
        if (sizeDelta == 0) return SceneDropValidation.Invalid("no change");
        var command = new TimestampResizeCommand(
            PaneViewModel.Workspace,
            TimestampAreaOf(timestamp),
            timestamp,
            sizeDelta,
            left);
        var result = command.CanExecute();
        return result.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(result.Error is null
                ? "command rejected resize"
                : string.IsNullOrWhiteSpace(result.Error.Message)
                    ? $"{result.Error.Type}: command has no work"
                    : $"{result.Error.Type}: {result.Error.Message}");
    }

    /// <summary>
    /// The entrances are gathered before the command runs, so they come from the scenes the
    /// timestamp covered in the pre-shift state. The timestamp's own id is passed separately so the
    /// reflow can give it its own entrance.
    /// </summary>
    private void OnTimestampShiftCompleted(Timestamp timestamp, int dropIndex)
    {
        if (PaneViewModel is null) return;
        var entrances = TimestampShiftEntrances(timestamp);
        var command = new TimestampShiftCommand(
            PaneViewModel.Workspace,
            TimestampAreaOf(timestamp),
            timestamp,
            dropIndex);
        ExecuteWithTimestampReflow(command, entrances, timestamp.Id);
    }

    /// <summary>
    /// Each scene in the timestamp's span gets a drop-in entrance with zero delay, keyed by the raw
    /// Guid of its id. With no view model the result is an empty dictionary.
    /// </summary>
    private IReadOnlyDictionary<Guid, Entrance> TimestampShiftEntrances(Timestamp timestamp)
    {
        var entrances = new Dictionary<Guid, Entrance>();
        if (PaneViewModel is null) return entrances;
        foreach (var scene in PaneViewModel.Workspace.GetScenesInTimestampSpan(timestamp, TimestampAreaOf(timestamp)))
            entrances[scene.Id.Value] = Entrance.DropIn(0d);
        return entrances;
    }

    /// <summary>
    /// Unlike the resize check, this has no local no-change test, so any drop index is judged only
    /// by the shift command's CanExecute. The failure message is built the same way as for resize.
    /// </summary>
    private SceneDropValidation CanShiftTimestamp(Timestamp timestamp, int dropIndex)
    {
        if (PaneViewModel is null) return SceneDropValidation.Invalid("no workspace view model");
        var command = new TimestampShiftCommand(
            PaneViewModel.Workspace,
            TimestampAreaOf(timestamp),
            timestamp,
            dropIndex);
        var result = command.CanExecute();
        return result.Success
            ? SceneDropValidation.Valid("command can execute")
            : SceneDropValidation.Invalid(result.Error is null
                ? "command rejected shift"
                : string.IsNullOrWhiteSpace(result.Error.Message)
                    ? $"{result.Error.Type}: command has no work"
                    : $"{result.Error.Type}: {result.Error.Message}");
    }

    /// <summary>
    /// A merge needs a selected timestamp area and at least two selected timestamps in that area's
    /// track. Candidates keep the track's item order, not the order of selection. The selection is
    /// cleared only when the merge command succeeds.
    /// </summary>
    private void MergeSelectedTimestamps()
    {
        var vm = PaneViewModel;
        if (vm?.SelectedTimestampArea is not { } area) return;
        var candidates = vm.Workspace.TimestampTrack(area)
            .Items
            .Where(timestamp => vm.SelectedTimestampIds.Contains(timestamp.Id))
            .ToList();
        if (candidates.Count < 2) return;
        if (ExecuteWithTimestampReflow(
            new TimestampMergeCommand(vm.Workspace, area, candidates)))
            vm.ClearTimestampSelection();
    }
    /// <summary>
    /// Each event subscribed here is removed in OnViewModelDetached, and the mutation subscription
    /// is kept in a field so that method can dispose it.
    /// </summary>
    protected override void OnViewModelAttached(WorkspaceCanvasViewModel vm)
    {
        ClearKeyboardCursor();
        _cameraOverlay.DataContext = vm.Camera;
        PushCamera(vm.Camera);
        // Apply current layout to the (possibly freshly recreated) layers.
        var bounds = _rootCanvas.Bounds.Size;
        // The canvas may still be unmeasured at attach time, so layers are resized only when both
        // dimensions are positive.
        if (bounds.Width > 0 && bounds.Height > 0)
            ResizeLayers(bounds.Width, bounds.Height);
        vm.Settings.Changed += OnSettingsChanged;
        _workspaceMutationSubscription = vm.MutationEvents.Subscribe(
            WorkspaceCanvasViewModel.ProjectionInterest,
            vm.OnProjectionMutation);
        // Settings, palette and the workspace itself are pushed once here because the change
        // handlers below only react to later changes.
        vm.ReconcileProjection(false);
        vm.ThemeService.Changed += ApplyWorkspacePalette;
        _workspaceLayer.ActiveArea = vm.ActiveWorkspaceArea;
        ApplyAnimationSetting();
        ApplyWordCountSetting();
        ApplyGridDotsSetting();
        ApplyWorkspacePalette();
        PushWorkspace(vm);
        // "Fit to content" measures the workspace content, so the camera gets
        // the layer's content-bounds accessor as its fit target.
        vm.Camera.FitBoundsProvider = _workspaceLayer.ContentWorldBounds;
        vm.WorkspaceChanged += OnWorkspaceChanged;
        vm.SceneSelectionChanged += OnSceneSelectionChanged;
        vm.FocusSelectionChanged += OnFocusSelectionChanged;
        vm.TimestampSelectionChanged += OnTimestampSelectionChanged;
        vm.ToolbarActionRequested += OnToolbarActionRequested;
        vm.SearchRevealRequested += OnSearchRevealRequested;
        // The selection-changed events only report later changes, so the current scene, focus and
        // timestamp selections are copied to the layer now.
        _workspaceLayer.SetSelectedScenes(vm.SelectedSceneIds);
        _workspaceLayer.SetSelectedFocuses(vm.SelectedFocusIds);
        _workspaceLayer.SetSelectedTimestamps(vm.SelectedTimestampIds);
        _workspaceLayer.DebugChromeVisible = vm.WorkspaceDebugOverlayVisible;
        _workspaceLayer.PlacementTool = vm.PlacementTool;
        SyncPlacementCursor(vm.PlacementTool);
        // A reveal requested before this attach is posted to the UI dispatcher at Render priority
        // instead of being run inline, so it runs after the attach has completed.
        if (vm.PendingRevealTarget is { } pendingReveal)
            Dispatcher.UIThread.Post(
                () => OnSearchRevealRequested(pendingReveal),
                DispatcherPriority.Render);
    }

    /// <summary>
    /// Undoes the wiring done on attach. It also closes the editor and potentials popups and clears
    /// ActiveEdit and ActivePotentials, so no edit state remains on the detached view model.
    /// Setting the layer's workspace to null and then notifying it makes the layer refresh with no
    /// workspace.
    /// </summary>
    protected override void OnViewModelDetached(WorkspaceCanvasViewModel vm)
    {
        _cameraOverlay.DataContext = null;
        PushCamera(null);
        vm.Settings.Changed -= OnSettingsChanged;
        _workspaceMutationSubscription?.Dispose();
        _workspaceMutationSubscription = null;
        vm.ThemeService.Changed -= ApplyWorkspacePalette;
        vm.Camera.FitBoundsProvider = null;
        vm.WorkspaceChanged -= OnWorkspaceChanged;
        vm.SceneSelectionChanged -= OnSceneSelectionChanged;
        vm.FocusSelectionChanged -= OnFocusSelectionChanged;
        vm.TimestampSelectionChanged -= OnTimestampSelectionChanged;
        vm.ToolbarActionRequested -= OnToolbarActionRequested;
        vm.SearchRevealRequested -= OnSearchRevealRequested;
        if (_editorPopup is not null)
            _editorPopup.IsOpen = false;
        vm.ActiveEdit = null;
        if (_potentialsPopup is not null)
            _potentialsPopup.IsOpen = false;
        vm.ActivePotentials = null;
        CloseHoverPopups();
        _workspaceLayer.PlacementTool = WorkspacePlacementTool.None;
        SyncPlacementCursor(WorkspacePlacementTool.None);
        _currentHovered = null;
        ClearKeyboardCursor();
        _workspaceLayer.Workspace = null;
        _workspaceLayer.NotifyWorkspaceChanged();
    }

    /// <summary>
    /// Applies the animation, word-count and grid-dot settings again on every settings change. The
    /// settings argument is not used, and each Apply method reads the values itself.
    /// </summary>
    private void OnSettingsChanged(UserSettings settings)
    {
        ApplyAnimationSetting();
        ApplyWordCountSetting();
        ApplyGridDotsSetting();
    }

    /// <summary>
    /// The palette is null when there is no view model. A grid brush that is not a solid color
    /// brush, or is missing, passes a null color to the grid visual.
    /// </summary>
    private void ApplyWorkspacePalette()
    {
        var palette = PaneViewModel?.ThemeService.CurrentWorkspacePalette;
        // One palette feeds both the workspace layer and the grid dots.
        _workspaceLayer.SetPalette(palette);
        _gridVisual.SetColors(
            (palette?.GridMinorDotBrush as ISolidColorBrush)?.Color,
            (palette?.GridMajorDotBrush as ISolidColorBrush)?.Color);
    }

    private void OnWorkspaceChanged()
    {
        _workspaceLayer.NotifyWorkspaceChanged();
        ReconcileKeyboardCursor();
    }

    /// <summary>
    /// Only lanes with a length of at least 16 can hold the keyboard cursor. If the cursor's lane
    /// is no longer among them (deleted, or shortened to 10, for example), the cursor is dropped
    /// and placed again from the remaining lanes. When no new cursor can be placed, the visual is
    /// published so the cleared state shows. Otherwise the cursor is set again on its lane at its
    /// stored position.
    /// </summary>
    private void ReconcileKeyboardCursor()
    {
        if (PaneViewModel is not { } viewModel || _keyboardCursor is not { } cursor)
        {
            _workspaceLayer.SetKeyboardCursor(null, null, 0);
            return;
        }
        var area = viewModel.ActiveWorkspaceArea == WorkspaceTimestampArea.Background
            ? viewModel.Workspace.BackgroundLanes.Items
            : viewModel.Workspace.Lanes.Items;
        var lanes = area.Where(candidate => candidate.Length >= 16).ToList();
        var lane = lanes.FirstOrDefault(candidate => candidate.Id == cursor.LaneId);
        if (lane is null)
        {
            _keyboardCursor = null;
            if (!TryInitializeKeyboardCursor(lanes))
                PublishKeyboardCursorVisual();
            return;
        }
        SetKeyboardCursor(lane, cursor.Position);
    }

    /// <summary>
    /// Every toolbar action must be handled here, because an unknown action throws. The theme and
    /// recolor actions do nothing when their argument is missing. Adding a custom color runs the
    /// async picker through the recolor guard.
    /// </summary>
    private void OnToolbarActionRequested(WorkspaceToolbarRequest request)
    {
        if (PaneViewModel is null) return;
        switch (request.Action)
        {
            case WorkspaceToolbarAction.CompactLanes:
                CompactAllWorkspaceAreas();
                break;
            case WorkspaceToolbarAction.MergeSelectedFocuses:
                MergeSelectedFocuses();
                break;
            case WorkspaceToolbarAction.SetSceneTheme:
                if (request.ThemeName is { } themeName)
                    ApplySceneTheme(SnippetColorTheme.FindByName(themeName));
                break;
            case WorkspaceToolbarAction.RecolorSelection:
                if (request.Color is { } color)
                    RecolorSelectedItems(color);
                break;
            case WorkspaceToolbarAction.AddCustomColor:
                RunRecolorGuardedAsync(PickAndAddCustomColorAsync);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(request), request.Action, null);
        }
    }

    /// <summary>
    /// Each selection handler copies the view model's whole current set to the layer, not a
    /// difference.
    /// </summary>
    private void OnSceneSelectionChanged()
    {
        if (PaneViewModel is not null)
            _workspaceLayer.SetSelectedScenes(PaneViewModel.SelectedSceneIds);
    }

    private void OnFocusSelectionChanged()
    {
        if (PaneViewModel is not null)
            _workspaceLayer.SetSelectedFocuses(PaneViewModel.SelectedFocusIds);
    }

    private void OnTimestampSelectionChanged()
    {
        if (PaneViewModel is not null)
            _workspaceLayer.SetSelectedTimestamps(PaneViewModel.SelectedTimestampIds);
    }

    /// <summary>
    /// The active area is switched to the target's area first, and any region selection in progress
    /// is cancelled. An unknown target kind throws. When the item is not found, or the layer has no
    /// bounds for it, the method returns before CompleteReveal, so the camera does not move. The
    /// include-context flag is read before CompleteReveal is called.
    /// </summary>
    private void OnSearchRevealRequested(WorkspaceSearchTarget target)
    {
        var viewModel = PaneViewModel;
        if (viewModel is null) return;
        var workspace = viewModel.Workspace;
        viewModel.ActiveWorkspaceArea = target.Area;
        CancelRegionSelection();
        var bounds = target.Kind switch
        {
            WorkspaceSearchTargetKind.Scene => RevealSceneSearchResult(workspace, viewModel, target.Id),
            WorkspaceSearchTargetKind.Focus => RevealFocusSearchResult(workspace, viewModel, target),
            WorkspaceSearchTargetKind.Timestamp => RevealTimestampSearchResult(workspace, viewModel, target),
            WorkspaceSearchTargetKind.Connection => RevealConnectionSearchResult(viewModel, target.Id),
            _ => throw new ArgumentOutOfRangeException(nameof(target)),
        };
        if (bounds is not { } revealBounds) return;
        var includeContext = viewModel.PendingRevealIncludesContext;
        viewModel.CompleteReveal(target);
        CenterSearchResult(viewModel.Camera, revealBounds, includeContext);
    }

    /// <summary>
    /// The scene is looked up among all scenes in the workspace. Focus, timestamp and connection
    /// selections are cleared so that the found scene is the only thing selected.
    /// </summary>
    private Rect? RevealSceneSearchResult(
        WorkspaceManager workspace,
        WorkspaceCanvasViewModel viewModel,
        Guid id)
    {
        var sceneId = new WorkspaceSceneId(id);
        var scene = workspace.GetAllScenes().FirstOrDefault(candidate => candidate.Id == sceneId);
        if (scene is null) return null;
        viewModel.ClearFocusSelection();
        viewModel.ClearTimestampSelection();
        viewModel.SelectOnlyScene(scene);
        _workspaceLayer.SelectConnection(null);
        return _workspaceLayer.SceneBoundsOf(sceneId);
    }

    /// <summary>
    /// A non-empty FocusIds list, without duplicates, takes the place of the single target id. Ids
    /// that no longer resolve are skipped, and the reveal fails only when none resolve. The
    /// returned bounds are the union of every found focus that the layer has bounds for, or null if
    /// none do.
    /// </summary>
    private Rect? RevealFocusSearchResult(
        WorkspaceManager workspace,
        WorkspaceCanvasViewModel viewModel,
        WorkspaceSearchTarget target)
    {
        var focusIds = target.FocusIds is { Count: > 0 } ids
            ? ids.Distinct()
            : new[] { target.Id };
        var focuses = focusIds
            .Select(id => workspace.FindFocus(new FocusId(id)))
            .Where(focus => focus is not null)
            .ToArray();
        if (focuses.Length == 0) return null;
        viewModel.ClearSceneSelection();
        viewModel.ClearTimestampSelection();
        viewModel.ReplaceFocusSelection(focuses.Select(focus => focus.Id));
        _workspaceLayer.SelectConnection(null);
        Rect? bounds = null;
        foreach (var focus in focuses)
        {
            var focusBounds = _workspaceLayer.FocusBoundsOf(focus.Id);
            if (focusBounds is not { } value) continue;
            bounds = bounds is { } existing ? existing.Union(value) : value;
        }
        return bounds;
    }

    /// <summary>
    /// The timestamp is looked up only in the track of the target's area, and it becomes the sole
    /// selected timestamp in that area.
    /// </summary>
    private Rect? RevealTimestampSearchResult(
        WorkspaceManager workspace,
        WorkspaceCanvasViewModel viewModel,
        WorkspaceSearchTarget target)
    {
        var timestampId = new TimestampId(target.Id);
        var timestamp = workspace.TimestampTrack(target.Area)
            .Items
            .FirstOrDefault(candidate => candidate.Id == timestampId);
        if (timestamp is null) return null;
        viewModel.ClearSceneSelection();
        viewModel.ClearFocusSelection();
        viewModel.SelectOnlyTimestamp(timestamp, target.Area);
        _workspaceLayer.SelectConnection(null);
        return _workspaceLayer.VisualTimestampBounds(timestamp);
    }

    /// <summary>
    /// A connection reveal clears every item selection and selects the connection on the layer
    /// itself. The camera target is the bounds of the connection's reason card.
    /// </summary>
    private Rect? RevealConnectionSearchResult(
        WorkspaceCanvasViewModel viewModel,
        Guid id)
    {
        var connectId = new FocusConnectId(id);
        if (viewModel.Workspace.FindConnect(connectId) is null) return null;
        viewModel.ClearSceneSelection();
        viewModel.ClearFocusSelection();
        viewModel.ClearTimestampSelection();
        _workspaceLayer.SelectConnection(connectId);
        return _workspaceLayer.ReasonCardBoundsOf(connectId);
    }

    /// <summary>
    /// The camera offset is chosen so the bounds' center lands on the viewport center: offset =
    /// viewport/2 - center*scale. Example: a viewport of 800x600, a center of (1000,500) and a
    /// scale of 0.5 give offsets of 400-500 = -100 and 300-250 = 50. With context included, a scale
    /// of 1.0 becomes 0.85, but never less than MinScale. An unsized viewport leaves the camera as
    /// it is.
    /// </summary>
    private static void CenterSearchResult(Camera camera, Rect bounds, bool includeContext)
    {
        var viewport = camera.ViewportSize;
        if (viewport.Width <= 0 || viewport.Height <= 0) return;
        var centerX = (bounds.Left + bounds.Right) / 2;
        var centerY = (bounds.Top + bounds.Bottom) / 2;
        var targetScale = includeContext
            ? Math.Max(camera.MinScale, camera.Scale * 0.85)
            : camera.Scale;
        camera.AnimateTo(
            targetScale,
            viewport.Width / 2 - centerX * targetScale,
            viewport.Height / 2 - centerY * targetScale);
    }


    /// <summary>
    /// The local-mutation end call sits in a finally block, so it is always paired with the begin
    /// call even if the command manager throws. A soft error from lane compaction returns false
    /// without feedback; every other failure shows the error message. Only on success are the layer
    /// notified, with the optional entrances, the history notified, and the pending projection
    /// reconcile consumed, with neither part marked as already refreshed.
    /// </summary>
    public bool Execute(
        Command cmd,
        IReadOnlyDictionary<Guid, Entrance>? entrances = null)
    {
        if (PaneViewModel is null) return false;
        PaneViewModel.BeginLocalMutation();
        CommandResult result;
        try
        {
            result = PaneViewModel.CommandManager.Execute(cmd);
        }
        finally
        {
            PaneViewModel.EndLocalMutation();
        }
        if (!result.Success)
        {
            // A validation error from compaction is not shown in the normal
            // command-feedback area.
            if (cmd is CompactFocusLanesCommand &&
                result.Error?.Type == CommandErrorType.SoftError)
                return false;
            PaneViewModel.ShowCommandFeedback(result.Error?.Message);
            return false;
        }
        _workspaceLayer.NotifyWorkspaceChanged(entrances);
        PaneViewModel.NotifyHistoryChanged();
        PaneViewModel.ConsumePendingProjectionReconcile(
            historyAlreadyRefreshed: false,
            workspaceAlreadyRefreshed: false);
        return true;
    }

    /// <summary>
    /// Combines the item entrances with an optional drop-in entrance for the moved timestamp using
    /// BuildTimestampReflowEntrances, then runs the command through Execute. Without a view model
    /// it returns false before building anything.
    /// </summary>
    private bool ExecuteWithTimestampReflow(
        Command command,
        IReadOnlyDictionary<Guid, Entrance>? itemEntrances = null,
        TimestampId? dropInTimestampId = null)
    {
        if (PaneViewModel is null) return false;
        return Execute(
            command,
            BuildTimestampReflowEntrances(itemEntrances, dropInTimestampId));
    }

}
