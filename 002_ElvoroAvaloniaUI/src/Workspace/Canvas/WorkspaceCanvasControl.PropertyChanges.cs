/*
 * Reacts to view-model and camera changes by pushing the workspace, active area and placement tool
 * into the workspace layer and redrawing. A change of active area clears the keyboard cursor,
 * region selection and the scene, focus and timestamp selections before updating the layer and
 * running the camera's zoom-to-fit command. A new workspace goes through PushWorkspace, which
 * resets hover and keyboard state before handing the layer the new data. Camera moves may close a
 * camera-anchored editor and always invalidate the layers, and popup-closed events route to the
 * matching close methods.
 */
namespace Elvoro.AvaloniaUI.Workspace.Canvas;

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.Core.Structures;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;
using SkiaSharp;

/// <summary>
/// The live workspace canvas — pan, zoom, hover, select and edit.
/// XAML provides the generic infrastructure (camera, overlay, editor popup).
/// This class owns the workspace-specific layer.
/// </summary>
public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    private static readonly Cursor PlacementCrosshairCursor = new Cursor(StandardCursorType.Cross);

    private static readonly Microsoft.Extensions.Logging.ILogger Log = AppLogging.CreateLoggerSafe("Elvoro.WorkspaceCanvasControl");

    /// <summary>
    /// Copies any caller-supplied item entrances first, then adds one per foreground and background
    /// timestamp keyed by its Guid, so a timestamp overwrites an item entry with the same Guid.
    /// With no view model, only the copied item entries are returned.
    /// </summary>
    private IReadOnlyDictionary<System.Guid, Entrance> BuildTimestampReflowEntrances(
        IReadOnlyDictionary<System.Guid, Entrance>? itemEntrances = null,
        TimestampId? dropInTimestampId = null)
    {
        var result = new Dictionary<System.Guid, Entrance>();
        if (itemEntrances != null)
        {
            foreach (var (itemId, entrance) in itemEntrances)
                result[itemId] = entrance;
        }

        if (PaneViewModel == null)
            return result;
        foreach (var timestamp in PaneViewModel.Workspace.Timestamps.Items
                     .Concat(PaneViewModel.Workspace.BackgroundTimestamps.Items))
        {
            var rect = _workspaceLayer.VisualTimestampBounds(timestamp);
            // The dropped-in timestamp animates in from its current bounds. Every other timestamp
            // resizes from a collapsed rect with Right set to Left - 1, so bounds of Left 40 and
            // Right 90 start as Left 40 and Right 39 and grow from the left edge.
            result[timestamp.Id.Value] = dropInTimestampId == timestamp.Id
                ? Entrance.DropInFrom(rect)
                : Entrance.ResizeFrom(rect with { Right = rect.Left - 1 });
        }

        return result;
    }

    protected override void OnViewModelPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WorkspaceCanvasViewModel.ActiveWorkspaceArea))
        {
            var vm = PaneViewModel;
            if (vm != null)
            {
                // Cursor, region selection and the three selections are cleared because they refer
                // to the area being left.
                ClearKeyboardCursor();
                CancelRegionSelection();
                vm.ClearSceneSelection();
                vm.ClearFocusSelection();
                vm.ClearTimestampSelection();
                // The new area is set before NotifyWorkspaceChanged so the notification sees it,
                // and zoom-to-fit runs last to frame the updated layer.
                _workspaceLayer.ActiveArea = vm.ActiveWorkspaceArea;
                _workspaceLayer.NotifyWorkspaceChanged();
                vm.Camera.ZoomToFitCommand.Execute(null);
            }
        }

        if (e.PropertyName == nameof(WorkspaceCanvasViewModel.Workspace) && PaneViewModel != null)
            PushWorkspace(PaneViewModel);

        if (e.PropertyName == nameof(WorkspaceCanvasViewModel.PlacementTool) && PaneViewModel != null)
        {
            _workspaceLayer.PlacementTool = PaneViewModel.PlacementTool;
            SyncPlacementCursor(PaneViewModel.PlacementTool);
        }
    }

    protected override void OnCameraChanged()
    {
        // Only an editor anchored to a camera rect, with an edit in progress, is closed; other
        // editors stay open across pan and zoom.
        if (IsEditorAnchoredToCameraRect && PaneViewModel?.ActiveEdit != null)
        {
            CloseWorkspaceEditor();
        }
        InvalidateLayers();
    }

    private void PushWorkspace(WorkspaceCanvasViewModel vm)
    {
        // The previous hover target and keyboard cursor may not exist in the incoming workspace,
        // so both are reset before the swap.
        _currentHovered = null;
        ClearKeyboardCursor();

        _workspaceLayer.Workspace = vm.Workspace;
        _workspaceLayer.LibraryRecycleBin = vm.LibraryRecycleBin;
        _workspaceLayer.NotifyWorkspaceChanged();

        InvalidateLayers();
    }

    private void OnWorkspaceEditorPopupClosed(object? sender, EventArgs e)
    {
        CloseWorkspaceEditor();
    }

    private void FocusEditorTextBox()
    {
        // The null-forgiving operator assumes the editor text box has already been created when
        // this is called.
        _editorTextBox!.Focus();
    }

    private void OnPotentialsPopupClosed(object? sender, EventArgs e)
    {
        ClosePotentialsFlyout();
    }
}
