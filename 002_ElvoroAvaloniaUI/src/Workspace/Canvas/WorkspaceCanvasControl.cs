/*
 * Builds the interactive workspace canvas by stacking a grid shader, an ambient effect layer, a
 * compositor content visual and the interactive WorkspaceLayer onto the XAML root canvas. It then
 * wires the layer's events and validator delegates to this control's handlers. Pane settings are
 * pushed into the layers, and the layer is asked to re-render only when a setting actually
 * changes. Scenes are copied into an in-memory clipboard with offsets measured from the leftmost
 * copied scene. They are pasted by resolving a drop target either at the pointer's world position
 * or at the keyboard cursor's lane slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Handlers;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Workspace.Canvas.Layers;
using Elvoro.AvaloniaUI.Workspace.Themes;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Workspace.Managers;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Workspace.Canvas;

public partial class WorkspaceCanvasControl : InteractiveCanvasControl<WorkspaceCanvasViewModel, WorkspaceLayer>
{
    private readonly AmbientEffectOverlay _ambientLayer;
    private readonly CompositorContentVisual _contentVisual;
    private readonly GridShaderVisual _gridVisual;
    private readonly CameraControls _cameraOverlay;
    private readonly Avalonia.Controls.Canvas _rootCanvas;
    /// <summary>
    /// Holds the same four layers, in the order BuildLayers composes them. The base class receives
    /// it as SizedLayers, and WorkspaceLayers exposes it internally.
    /// </summary>
    private readonly IReadOnlyList<Control> _sizedLayers;
    private readonly WorkspaceLayer _workspaceLayer;

    private GridIdentity? _currentHovered;
    /// <summary>
    /// Replaced as a whole by each successful CopyScenes. A failed or rejected copy leaves the
    /// previous entries in place, and the list starts empty.
    /// </summary>
    private IReadOnlyList<ClipboardSceneEntry> _sceneClipboard = [];

    private const int MaxCustomColors = 5;
    private Popup? _editorPopup;
    private TextBox? _editorTextBox;
    private TextBox? _editorSecondaryTextBox;
    private Avalonia.Rect? _editorAnchorScreenRect;
    private bool _editorAnchorFollowsCamera;
    private Popup? _hoverReasonPopup;
    private TextBlock? _hoverReasonSubtitle;
    private TextBlock? _hoverReasonText;
    private Border? _hoverReasonAccent;
    private GridIdentity? _shownHoverInfoItem;
    private FocusConnectId? _shownHoverInfoConnectionId;
    internal const string RecycledSceneHoverText = "Scene is in the recycle bin";
    private KeyboardCursor? _keyboardCursor;
    private Popup? _potentialsPopup;
    private ListBox? _potentialList;
    private (int, int)? _pendingRegionSpan;
    private WorkspaceTimestampArea _pendingRegionArea;
    private IDisposable? _workspaceMutationSubscription;

    /// <summary>
    /// Passing usesInfiniteCanvas: true makes this a free canvas; BuildLayers stacks the layers. The
    /// two FindControl lookups throw if the XAML lacks the expected named controls.
    /// </summary>
    public WorkspaceCanvasControl() : base(usesInfiniteCanvas: true)
    {
        //INITIALISES UI
        InitializeComponent();

        _rootCanvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")
            ?? throw new InvalidOperationException("Workspace RootCanvas is required.");
        _cameraOverlay = this.FindControl<CameraControls>("CameraOverlay")
            ?? throw new InvalidOperationException("Workspace camera controls are required.");

        _gridVisual = new GridShaderVisual
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // The visual receives a factory rather than a handler instance. Each handler it creates
        // checks PipelineStats.Enabled and reports render time and item, recipe and channel counts
        // to PipelineStats.Workspace.
        _contentVisual = new CompositorContentVisual(
            () => new WorkspaceContentHandler(
                () => PipelineStats.Enabled,
                (elapsed, items, recipes, channels) => PipelineStats.Workspace.RecordRender(elapsed, items, recipes, channels)));

        _ambientLayer = CreateBackgroundEffectLayer();

        _workspaceLayer = new WorkspaceLayer
        {
            IsHitTestVisible = true,
            Focusable = true,
        };

        // The interactive WorkspaceLayer is last, matching the list passed to ComposeLayers.
        _sizedLayers = [_gridVisual, _ambientLayer, _contentVisual, _workspaceLayer];

        //INITIALISES CANVAS
        BuildLayers();
        HookPointerRouting();
        HookEditorFlyout();
        HookPotentialsFlyout();
        HookHoverReasonPopup();
    }

    private void SyncPlacementCursor(WorkspacePlacementTool tool)
    {
        // Every tool except None shows the placement crosshair. The cursor is set on both the
        // control and the root canvas so that it shows over either one.
        var cursor = tool == WorkspacePlacementTool.None ? Cursor.Default : PlacementCrosshairCursor;
        Cursor = cursor;
        _rootCanvas.Cursor = cursor;
    }

    /// <summary>
    /// These overrides give the base class the interactive layer and the layer list it sizes.
    /// </summary>
    protected override WorkspaceLayer ContentLayer => _workspaceLayer;
    protected override IReadOnlyList<Control> SizedLayers => _sizedLayers;

    /// <summary>
    /// These three properties hold no state of their own; they read and write straight through to
    /// the workspace layer.
    /// </summary>
    public HoverStyle HoverStyle { get => _workspaceLayer.HoverStyle; set => _workspaceLayer.HoverStyle = value; }
    public HitTestProfile Hitboxes { get => _workspaceLayer.Hitboxes; set => _workspaceLayer.Hitboxes = value; }
    public Predicate<GridIdentity>? HoverFilter { get => _workspaceLayer.HoverFilter; set => _workspaceLayer.HoverFilter = value; }

    //INVALIDATE AFTER RESIZE
    protected override void InvalidateAfterResize()
    {
    }

    private void BuildLayers()
    {
        // Puts the four layers into the root canvas, then links the interactive layer to the
        // content visual.
        ComposeLayers(_rootCanvas, [_gridVisual, _ambientLayer, _contentVisual, _workspaceLayer]);
        _workspaceLayer.AttachContentVisual(_contentVisual);

        // BuildLayers runs once from the constructor, so each handler is subscribed exactly once.
        // Validators and resolvers are assigned rather than added, so each slot holds a single
        // delegate.
        _workspaceLayer.HoveredItemChanged += OnHoveredItemChanged;
        _workspaceLayer.PointerWorldMoved += OnPointerWorldMoved;
        _workspaceLayer.SceneDragCompleted += OnSceneDragCompleted;
        _workspaceLayer.SceneResizeCompleted += OnSceneResizeCompleted;
        _workspaceLayer.SceneClicked += OnSceneClicked;
        _workspaceLayer.FocusClicked += OnFocusClicked;
        _workspaceLayer.TimestampClicked += OnTimestampClicked;
        _workspaceLayer.TimestampRangeSelected += OnTimestampRangeSelected;
        // A lambda forwards the four drop arguments to CanDropScenes; the other validators are
        // assigned as method groups.
        _workspaceLayer.SceneDropValidator =
            (scenes, focus, dropIndex, forcedShiftSpaceDrop) => CanDropScenes(scenes, focus, dropIndex, forcedShiftSpaceDrop);
        _workspaceLayer.SceneResizeValidator = CanResizeScene;
        _workspaceLayer.SceneDragDebugChanged += OnSceneDragDebugChanged;
        _workspaceLayer.SceneEditRequested += OnSceneEditRequested;
        _workspaceLayer.FocusDragCompleted += OnFocusDragCompleted;
        _workspaceLayer.BackgroundFocusGroupDragCompleted += OnBackgroundFocusGroupDragCompleted;
        _workspaceLayer.BackgroundFocusGroupDragCompletedToNewLane += OnBackgroundFocusGroupDragCompletedToNewLane;
        _workspaceLayer.FocusDragGroupResolver = ResolveBackgroundFocusDragGroup;
        _workspaceLayer.FocusDropValidator = CanDropFocus;
        _workspaceLayer.BackgroundFocusGroupDropValidator = CanDropBackgroundFocusGroup;
        _workspaceLayer.BackgroundFocusGroupDropToNewLaneValidator = CanDropBackgroundFocusGroupToNewLane;
        _workspaceLayer.FocusDragCompletedToNewLane += OnFocusDragCompletedToNewLane;
        _workspaceLayer.FocusDropToNewLaneValidator = CanDropFocusToNewLane;
        _workspaceLayer.BackgroundFocusResizeCompleted += OnBackgroundFocusResizeCompleted;
        _workspaceLayer.BackgroundFocusResizeValidator = CanResizeBackgroundFocus;
        _workspaceLayer.TimestampResizeCompleted += OnTimestampResizeCompleted;
        _workspaceLayer.TimestampResizeValidator = CanResizeTimestamp;
        _workspaceLayer.TimestampShiftCompleted += OnTimestampShiftCompleted;
        _workspaceLayer.TimestampShiftValidator = CanShiftTimestamp;
        _workspaceLayer.RegionSelected += OnRegionSelected;
        _workspaceLayer.RegionSelectionPreviewChanged += OnRegionSelectionPreviewChanged;
        _workspaceLayer.FocusConnectionRequested += ConnectFocuses;
        _workspaceLayer.FocusConnectionMoveRequested += MoveFocusConnection;
        _workspaceLayer.FocusConnectionSourceMoveRequested += MoveFocusConnectionSource;
        _workspaceLayer.ReasonCardReorderRequested += ReorderFocusConnection;
        _workspaceLayer.FocusConnectionFeedbackRequested += OnFocusConnectionFeedbackRequested;
        _workspaceLayer.FocusConnectionCanceled += OnFocusConnectionCanceled;
    }

    private void ApplyAnimationSetting()
    {
        // With no pane view model, animations default to on.
        var animationsEnabled = PaneViewModel?.Settings.Current.AnimationsEnabled ?? true;
        if (_workspaceLayer.AnimationsEnabled == animationsEnabled)
        {
            // An unchanged value returns early, so no redundant workspace notification is sent.
            return;
        }

        _workspaceLayer.AnimationsEnabled = animationsEnabled;
        // Only switching animations off with a loaded workspace forces a change notification;
        // switching them on sets the flag alone.
        if (!animationsEnabled && _workspaceLayer.Workspace is not null)
        {
            _workspaceLayer.NotifyWorkspaceChanged();
        }
    }

    private void ApplyWordCountSetting()
    {
        // Word counts default to off. Unlike animations, a change in either direction re-notifies
        // a loaded workspace.
        var showWordCounts = PaneViewModel?.Settings.Current.ShowWorkspaceWordCounts ?? false;
        if (_workspaceLayer.ShowWorkspaceWordCounts == showWordCounts)
        {
            return;
        }

        _workspaceLayer.ShowWorkspaceWordCounts = showWordCounts;
        if (_workspaceLayer.Workspace is not null)
        {
            _workspaceLayer.NotifyWorkspaceChanged();
        }
    }

    private void ApplyGridDotsSetting()
    {
        // Grid dots default to visible when no pane view model is present.
        _gridVisual.SetVisible(PaneViewModel?.Settings.Current.ShowCanvasGridDots ?? true);
    }

    private void InvalidateLayers()
    {
        // Only the interactive layer is asked to repaint.
        _workspaceLayer.RequestRepaint();
    }

    internal Avalonia.Controls.Canvas HostCanvas => _rootCanvas;
    internal CompositorContentVisual ContentVisual => _contentVisual;
    internal IReadOnlyList<Control> WorkspaceLayers => _sizedLayers;
    internal WorkspaceLayer DesktopInteractionLayer => _workspaceLayer;

    /// <summary>
    /// The scene's focus decides which group is copied: ContinuousDragScenesFor returns the scenes
    /// a drag of this scene would carry. A missing pane or focus does nothing, and the bool from
    /// CopyScenes is discarded.
    /// </summary>
    private void CopyScene(WorkspaceScene? scene)
    {
        if (PaneViewModel is null) return;
        var sourceFocus = PaneViewModel.Workspace.GetSceneFocus(scene);
        if (sourceFocus is null) return;
        CopyScenes(_workspaceLayer.ContinuousDragScenesFor(scene!, sourceFocus));
    }

    private bool CopySelectedScenes()
    {
        if (PaneViewModel is null || PaneViewModel.SelectedSceneIds.Count == 0)
        {
            return false;
        }

        // Scenes keep the order of GetAllScenes, not the order of selection.
        var selected = PaneViewModel.Workspace.GetAllScenes()
            .Where(scene => PaneViewModel.SelectedSceneIds.Contains(scene.Id))
            .ToList();
        return CopyScenes(selected);
    }

    /// <summary>
    /// Returns false, leaving the clipboard unchanged, when there is no pane, the list is empty, or
    /// no scene has a focus. Scenes without a focus are silently dropped.
    /// </summary>
    private bool CopyScenes(IReadOnlyList<WorkspaceScene> scenes)
    {
        if (PaneViewModel is null || scenes.Count == 0)
        {
            return false;
        }

        var entries = scenes
            .Select(scene => (Scene: scene, Focus: PaneViewModel.Workspace.GetSceneFocus(scene)))
            .Where(pair => pair.Focus is not null)
            .ToList();
        if (entries.Count == 0)
        {
            return false;
        }

        // Each entry maps to whether its focus is a background focus. More than one distinct value
        // means story and background scenes are mixed, and the copy is refused.
        var sourceSections = entries.Select(pair => PaneViewModel.Workspace.IsBackgroundFocus(pair.Focus!.Id)).Distinct().ToList();
        if (sourceSections.Count != 1)
        {
            PaneViewModel.ShowCommandFeedback("Story and Background scenes cannot share one clipboard selection");
            return false;
        }

        // Offsets are relative to the earliest absolute start. For example, a focus at 100 with
        // scenes at 20 and 50 gives timeline starts 120 and 150, so the offsets are 0 and 30.
        var leftmostTimelineStart = entries.Min(pair => pair.Focus!.Start + pair.Scene.Start);
        // Each entry keeps the original scene id, a shallow clone of the scene, its offset and the
        // shared background flag.
        _sceneClipboard = entries.Select(pair => new ClipboardSceneEntry(
            pair.Scene.Id,
            pair.Scene.CloneShallow(),
            pair.Focus!.Start + pair.Scene.Start - leftmostTimelineStart,
            sourceSections[0])).ToList();
        return true;
    }

    private bool PasteClipboardAtCursor()
    {
        if (PaneViewModel == null)
        {
            return false;
        }

        // The keyboard slot is used only when a keyboard cursor exists and no scene has keyboard
        // focus. Otherwise the paste goes to the pointer's world position.
        if (_keyboardCursor is { } cursor && KeyboardFocusedScene() is null)
        {
            return PasteClipboardAtKeyboardSlot(cursor.LaneId, cursor.Position);
        }

        return PasteClipboardAt(PaneViewModel.CursorWorld.X, PaneViewModel.CursorWorld.Y);
    }

    private bool PasteClipboardAt(double worldX, double worldY)
    {
        // The paste routine calls this resolver with the clipboard's total length. The resolver
        // returns the target focus and local drop index, or null when no drop target is found at
        // the point.
        return PasteClipboardAt(totalLength =>
        {
            var target = _workspaceLayer.ResolveSceneDropTarget(worldX, worldY, totalLength);
            return target is null ? null : (target.Focus, target.LocalDropIndex);
        });
    }

    private bool PasteClipboardAtKeyboardSlot(LaneId laneId, int position)
    {
        // Works like the pointer overload, but resolves the target from a lane id and slot
        // position instead of world coordinates.
        return PasteClipboardAt(totalLength =>
        {
            var target = _workspaceLayer.ResolveKeyboardSceneDropTarget(laneId, position, totalLength);
            return target is null ? null : (target.Focus, target.LocalDropIndex);
        });
    }
}
