using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Shared.Input;
using Elvoro.Rendering.Effects;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// The shared pan/zoom canvas view: it binds a canvas pane view model from its DataContext, pushes
/// the pane's camera to its layers, sizes the layers to the root canvas, and routes pointer input —
/// wheel zoom, pan from empty canvas or the middle button, double-click zoom, and left/right
/// presses handed to the content layer in world coordinates. Subclasses decide what each press
/// means through the overridable hooks.
/// </summary>
public abstract class InteractiveCanvasControl<TVm, TLayer> : UserControl
    where TVm : class, ICanvasPaneViewModel
    where TLayer : CanvasLayer
{
    /// <summary>Screen distance a pan press must travel before it counts as a drag, not a click.</summary>
    private const double PanDragThreshold = 3.0;

    private enum Gesture
    {
        None,
        Pan,
        Layer,
    }

    private TVm? _paneViewModel;
    private Camera? _camera;
    private Avalonia.Controls.Canvas? _rootCanvas;
    private bool _pointerRoutingHooked;
    private Gesture _gesture;
    private Point _panStartScreen;
    private Point _panLastScreen;
    private bool _panMoved;
    private bool _panFromMiddle;

    /// <param name="usesInfiniteCanvas">
    /// True for a free canvas (workspace, corkboard, map) whose camera also pans with the arrow
    /// keys; false for a bounded pane such as a chart.
    /// </param>
    protected InteractiveCanvasControl(bool usesInfiniteCanvas = false)
    {
        UsesInfiniteCanvas = usesInfiniteCanvas;
    }

    /// <summary>Whether this is a free canvas whose camera the arrow keys pan.</summary>
    protected bool UsesInfiniteCanvas { get; }

    /// <summary>The bound pane view model, or null while none is bound.</summary>
    protected TVm? PaneViewModel => _paneViewModel;

    /// <summary>The camera last pushed with <see cref="PushCamera"/>, or null.</summary>
    protected Camera? Camera => _camera;

    /// <summary>The interactive layer that receives the routed pointer gestures.</summary>
    protected abstract TLayer ContentLayer { get; }

    /// <summary>The layers sized to the root canvas; the content layer unless overridden.</summary>
    protected virtual IReadOnlyList<Control> SizedLayers => [ContentLayer];

    /// <summary>The Fit/Reset verbs of this surface, used by the keyboard reset shortcut.</summary>
    protected virtual ICanvasViewCommands? ViewCommands => null;

    /// <summary>Whether the middle button pans anywhere on the canvas.</summary>
    protected virtual bool AllowMiddlePan => true;

    /// <summary>While true, wheel and double-click zoom do nothing.</summary>
    protected virtual bool SuppressZoom => false;

    /// <summary>While true, a left press the layer accepted is not captured to the layer.</summary>
    protected virtual bool SuppressCaptureAfterLeftPress => false;

    /// <summary>While true, the canvas keyboard shortcuts leave keys to the text editor.</summary>
    protected virtual bool IsTextEditingActive => false;

    /// <summary>
    /// An ambient effect layer for the canvas background. It shares the window's effect field
    /// and takes its renderer from the pane view model (an <see cref="IAmbientRendererSource"/>).
    /// </summary>
    protected static AmbientEffectOverlay CreateBackgroundEffectLayer()
    {
        var overlay = new AmbientEffectOverlay
        {
            Layer = EffectLayer.Background,
            SharedFieldViewport = true,
            IsHitTestVisible = false,
        };
        overlay.Bind(AmbientEffectOverlay.RendererProperty, new Binding(nameof(IAmbientRendererSource.AmbientRenderer)));
        return overlay;
    }

    /// <summary>
    /// Stacks <paramref name="layers"/> bottom to top on <paramref name="root"/> at its origin and
    /// keeps them sized to it.
    /// </summary>
    protected void ComposeLayers(Avalonia.Controls.Canvas root, params Control[] layers)
    {
        ArgumentNullException.ThrowIfNull(root);
        AttachRootCanvas(root);
        foreach (var layer in layers)
        {
            if (!root.Children.Contains(layer))
                root.Children.Add(layer);
            Avalonia.Controls.Canvas.SetLeft(layer, 0);
            Avalonia.Controls.Canvas.SetTop(layer, 0);
        }

        if (root.Bounds.Width > 0 && root.Bounds.Height > 0)
            ResizeLayers(root.Bounds.Width, root.Bounds.Height);
    }

    /// <summary>Places an overlay control (an inline editor) above the composed layers.</summary>
    protected void ComposeOverlay(Avalonia.Controls.Canvas root, Control overlay)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(overlay);
        AttachRootCanvas(root);
        if (!root.Children.Contains(overlay))
            root.Children.Add(overlay);
    }

    private void AttachRootCanvas(Avalonia.Controls.Canvas root)
    {
        if (ReferenceEquals(_rootCanvas, root))
            return;
        if (_rootCanvas is not null)
            _rootCanvas.SizeChanged -= OnRootCanvasSizeChanged;
        _rootCanvas = root;
        root.ClipToBounds = true;
        root.SizeChanged += OnRootCanvasSizeChanged;
    }

    private void OnRootCanvasSizeChanged(object? sender, SizeChangedEventArgs e) =>
        ResizeLayers(e.NewSize.Width, e.NewSize.Height);

    /// <summary>
    /// Sizes every sized layer to <paramref name="width"/> x <paramref name="height"/>, hands the
    /// size to the camera as its viewport, and lets the subclass repaint.
    /// </summary>
    protected void ResizeLayers(double width, double height)
    {
        foreach (var layer in SizedLayers)
        {
            layer.Width = width;
            layer.Height = height;
        }

        if (_camera is not null)
            _camera.ViewportSize = new Size(width, height);
        ClampCamera();
        InvalidateAfterResize();
    }

    /// <summary>
    /// Makes <paramref name="camera"/> the camera of this canvas and of every layer that reads one;
    /// null clears it. Camera changes then arrive at <see cref="OnCameraChanged"/>.
    /// </summary>
    protected void PushCamera(Camera? camera)
    {
        if (!ReferenceEquals(_camera, camera))
        {
            if (_camera is not null)
                _camera.SnapshotChanged -= OnCameraSnapshotChanged;
            _camera = camera;
            if (camera is not null)
                camera.SnapshotChanged += OnCameraSnapshotChanged;
        }

        foreach (var layer in CameraLayers())
            layer.CanvasVm = camera;

        if (camera is not null && _rootCanvas is { Bounds: { Width: > 0, Height: > 0 } bounds })
            camera.ViewportSize = bounds.Size;

        OnCameraChanged();
    }

    private IEnumerable<ICameraLayer> CameraLayers()
    {
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        if (ContentLayer is ICameraLayer content && seen.Add(content))
            yield return content;
        foreach (var layer in SizedLayers)
        {
            if (layer is ICameraLayer cameraLayer && seen.Add(cameraLayer))
                yield return cameraLayer;
        }
    }

    private void OnCameraSnapshotChanged(object? sender, EventArgs e) => OnCameraChanged();

    /// <summary>
    /// Subscribes the pointer routing (press, move, release, capture loss, wheel, exit). Calling
    /// it again does nothing.
    /// </summary>
    protected void HookPointerRouting()
    {
        if (_pointerRoutingHooked)
            return;
        _pointerRoutingHooked = true;
        AddHandler(PointerPressedEvent, OnCanvasPointerPressed, RoutingStrategies.Bubble);
        AddHandler(PointerMovedEvent, OnCanvasPointerMoved, RoutingStrategies.Bubble);
        AddHandler(PointerReleasedEvent, OnCanvasPointerReleased, RoutingStrategies.Bubble);
        AddHandler(PointerCaptureLostEvent, OnCanvasPointerCaptureLost, RoutingStrategies.Bubble);
        AddHandler(PointerWheelChangedEvent, OnCanvasPointerWheelChanged, RoutingStrategies.Bubble);
        PointerExited += OnCanvasPointerExited;
    }

    /// <summary>
    /// Only input that lands on the canvas itself (the root canvas or one of its layers) is routed;
    /// overlays such as the camera controls keep their own.
    /// </summary>
    private bool IsFromCanvas(RoutedEventArgs e)
    {
        if (_gesture != Gesture.None)
            return true;
        if (e.Source is not Visual source)
            return false;
        if (ReferenceEquals(source, ContentLayer) || ReferenceEquals(source, _rootCanvas))
            return true;
        foreach (var layer in SizedLayers)
        {
            if (ReferenceEquals(source, layer))
                return true;
        }

        return false;
    }

    private Point ScreenPoint(PointerEventArgs e) => e.GetPosition(ContentLayer);

    private Point ToWorld(Point screen) => _camera?.ScreenToWorld(screen) ?? screen;

    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.Handled || !IsFromCanvas(e))
            return;

        if (ContentLayer.Focusable)
            ContentLayer.Focus();

        var screen = ScreenPoint(e);
        var world = ToWorld(screen);
        var properties = e.GetCurrentPoint(ContentLayer).Properties;

        if (properties.IsRightButtonPressed)
        {
            if (TryHandleRightPress(world.X, world.Y))
                e.Handled = true;
            return;
        }

        if (properties.IsMiddleButtonPressed)
        {
            if (!AllowMiddlePan)
                return;
            BeginPan(e, screen, fromMiddle: true);
            e.Handled = true;
            return;
        }

        if (!properties.IsLeftButtonPressed)
            return;

        if (e.ClickCount == 2 && !SuppressZoom && _camera is not null && CanZoomOnDoubleClick(world.X, world.Y))
        {
            _camera.ZoomAtWheel(1, screen);
            OnWheelZoom();
            e.Handled = true;
            return;
        }

        // A chart pane's layer sees every press first and leaves the ones it does not take to the
        // pan; a free canvas pans from its empty space before its layer is asked.
        var layerTook = !UsesInfiniteCanvas && DispatchLeftPress(e, world.X, world.Y);
        if (!layerTook && ShouldPanFromEmpty(e, world.X, world.Y))
        {
            BeginPan(e, screen, fromMiddle: false);
            e.Handled = true;
            return;
        }

        if (!layerTook && (!UsesInfiniteCanvas || !DispatchLeftPress(e, world.X, world.Y)))
            return;

        // The press is the layer's gesture either way: its moves and release go to the layer, which
        // is only left uncaptured when capture is suppressed.
        e.Handled = true;
        _gesture = Gesture.Layer;
        if (SuppressCaptureAfterLeftPress)
            return;
        e.Pointer.Capture(ContentLayer);
    }

    private void BeginPan(PointerPressedEventArgs e, Point screen, bool fromMiddle)
    {
        _gesture = Gesture.Pan;
        _panStartScreen = screen;
        _panLastScreen = screen;
        _panMoved = false;
        _panFromMiddle = fromMiddle;
        e.Pointer.Capture(ContentLayer);
        OnPanCaptureBegin();
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        var screen = ScreenPoint(e);
        switch (_gesture)
        {
            case Gesture.Pan:
                ContinuePan(screen);
                e.Handled = true;
                return;
            case Gesture.Layer:
            {
                var world = ToWorld(screen);
                ContentLayer.HandleCapturedMove(world.X, world.Y);
                if (ContentLayer.ConsumePendingPanPromotion())
                {
                    // The layer gave the press up as a pan: its gesture ends and the camera follows
                    // the pointer from here.
                    ContentLayer.HandleCaptureCanceled();
                    _gesture = Gesture.Pan;
                    _panStartScreen = screen;
                    _panLastScreen = screen;
                    _panMoved = true;
                    _panFromMiddle = false;
                    OnPanNavigationBegin();
                }

                e.Handled = true;
                return;
            }
            default:
                if (!IsFromCanvas(e))
                    return;
                var hover = ToWorld(screen);
                ContentLayer.HandleHover(hover.X, hover.Y);
                return;
        }
    }

    private void ContinuePan(Point screen)
    {
        if (!_panMoved)
        {
            var dx = screen.X - _panStartScreen.X;
            var dy = screen.Y - _panStartScreen.Y;
            if ((dx * dx) + (dy * dy) < PanDragThreshold * PanDragThreshold)
                return;
            _panMoved = true;
            OnPanNavigationBegin();
        }

        var deltaX = screen.X - _panLastScreen.X;
        var deltaY = screen.Y - _panLastScreen.Y;
        _panLastScreen = screen;
        if (_camera is null || (deltaX == 0 && deltaY == 0))
            return;
        _camera.Pan(deltaX, deltaY);
        ClampCamera();
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var gesture = _gesture;
        if (gesture == Gesture.None)
            return;

        // Cleared before the capture is released, so the capture-lost event that follows is not
        // taken for a cancel.
        _gesture = Gesture.None;
        e.Pointer.Capture(null);
        e.Handled = true;

        if (gesture == Gesture.Layer)
        {
            ContentLayer.HandleCapturedRelease();
            return;
        }

        EndPan(ToWorld(ScreenPoint(e)));
    }

    private void EndPan(Point worldPoint)
    {
        if (!_panMoved)
        {
            if (_panFromMiddle)
                OnMiddleClickWithoutDrag();
            else
                OnEmptyClickRelease();
        }

        OnPanCaptureEnd(worldPoint);
    }

    private void OnCanvasPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        var gesture = _gesture;
        if (gesture == Gesture.None)
            return;
        _gesture = Gesture.None;
        if (gesture == Gesture.Layer)
        {
            ContentLayer.HandleCaptureCanceled();
            return;
        }

        // A pan taken away mid-way ends where it last was, without counting as a click.
        _panMoved = true;
        EndPan(ToWorld(_panLastScreen));
    }

    private void OnCanvasPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.Handled || !IsFromCanvas(e) || _camera is null)
            return;
        e.Handled = true;
        if (SuppressZoom || e.Delta.Y == 0)
            return;
        _camera.ZoomAtWheel(e.Delta.Y, ScreenPoint(e));
        OnWheelZoom();
    }

    private void OnCanvasPointerExited(object? sender, PointerEventArgs e)
    {
        if (_gesture == Gesture.None)
            OnHoverExit();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (!e.Handled && !IsTextEditingActive && _camera is { } camera && TryHandleCameraKey(e, camera))
            e.Handled = true;
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Primary+Plus / Primary+Minus zoom, Primary+0 resets the view (the gestures the camera
    /// controls show), and on a free canvas the bare arrow keys pan.
    /// </summary>
    private bool TryHandleCameraKey(KeyEventArgs e, Camera camera)
    {
        if (PlatformModifiers.IsPrimaryOnly(e.KeyModifiers))
        {
            switch (e.Key)
            {
                case Key.OemPlus:
                case Key.Add:
                    camera.ZoomInCommand.Execute(null);
                    return true;
                case Key.OemMinus:
                case Key.Subtract:
                    camera.ZoomOutCommand.Execute(null);
                    return true;
                case Key.D0:
                case Key.NumPad0:
                    if (ViewCommands is { } commands)
                        commands.ResetView();
                    else
                        camera.ResetViewCommand.Execute(null);
                    return true;
            }

            return false;
        }

        if (!UsesInfiniteCanvas || e.KeyModifiers != KeyModifiers.None)
            return false;

        switch (e.Key)
        {
            case Key.Left:
                camera.PanLeftCommand.Execute(null);
                return true;
            case Key.Right:
                camera.PanRightCommand.Execute(null);
                return true;
            case Key.Up:
                camera.PanUpCommand.Execute(null);
                return true;
            case Key.Down:
                camera.PanDownCommand.Execute(null);
                return true;
            default:
                return false;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        var next = DataContext as TVm;
        if (ReferenceEquals(next, _paneViewModel))
            return;

        if (_paneViewModel is { } previous)
        {
            OnBeforeViewModelDetached(previous);
            previous.PropertyChanged -= OnPaneViewModelPropertyChanged;
            _paneViewModel = null;
            OnViewModelDetached(previous);
            if (_camera is not null)
                PushCamera(null);
        }

        _paneViewModel = next;
        if (next is null)
            return;
        next.PropertyChanged += OnPaneViewModelPropertyChanged;
        OnViewModelAttached(next);
    }

    private void OnPaneViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!ReferenceEquals(sender, _paneViewModel))
            return;
        OnViewModelPropertyChanged(e);
    }

    /// <summary>A view model was bound; the subclass pushes its camera and content.</summary>
    protected virtual void OnViewModelAttached(TVm vm)
    {
    }

    /// <summary>The bound view model is about to go; <see cref="PaneViewModel"/> still names it.</summary>
    protected virtual void OnBeforeViewModelDetached(TVm vm)
    {
    }

    /// <summary>The view model went; undo what <see cref="OnViewModelAttached"/> set up.</summary>
    protected virtual void OnViewModelDetached(TVm vm)
    {
    }

    /// <summary>A property of the bound view model changed.</summary>
    protected virtual void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
    }

    /// <summary>The camera moved, zoomed or was replaced.</summary>
    protected virtual void OnCameraChanged()
    {
    }

    /// <summary>The layers were resized to a new viewport.</summary>
    protected virtual void InvalidateAfterResize()
    {
    }

    /// <summary>Keeps the camera within the surface's limits; nothing by default.</summary>
    protected virtual void ClampCamera()
    {
    }

    /// <summary>A right press at the world point; true when it was handled.</summary>
    protected virtual bool TryHandleRightPress(double worldX, double worldY) => false;

    /// <summary>A left press the content layer may take; true captures the pointer to the layer.</summary>
    protected virtual bool DispatchLeftPress(PointerPressedEventArgs e, double worldX, double worldY) => false;

    /// <summary>Whether a left press at the world point pans the camera (empty canvas).</summary>
    protected virtual bool ShouldPanFromEmpty(PointerPressedEventArgs e, double worldX, double worldY) => false;

    /// <summary>Whether a double click at the world point zooms in.</summary>
    protected virtual bool CanZoomOnDoubleClick(double worldX, double worldY) => false;

    /// <summary>A pan press ended without moving: a click on empty canvas.</summary>
    protected virtual void OnEmptyClickRelease()
    {
    }

    /// <summary>A middle-button press ended without moving.</summary>
    protected virtual void OnMiddleClickWithoutDrag()
    {
    }

    /// <summary>A pan press captured the pointer (it may still turn out to be a click).</summary>
    protected virtual void OnPanCaptureBegin()
    {
    }

    /// <summary>The pan press moved far enough to pan the camera.</summary>
    protected virtual void OnPanNavigationBegin()
    {
    }

    /// <summary>The pan ended with the pointer at this world point.</summary>
    protected virtual void OnPanCaptureEnd(Point worldPoint)
    {
    }

    /// <summary>The wheel (or a double click) zoomed the camera.</summary>
    protected virtual void OnWheelZoom()
    {
    }

    /// <summary>The pointer left the canvas while no gesture was running.</summary>
    protected virtual void OnHoverExit()
    {
    }
}
