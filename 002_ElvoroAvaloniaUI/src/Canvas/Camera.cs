using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.VisualCore.Geometry;
using Rect = Avalonia.Rect;

namespace Elvoro.AvaloniaUI.Canvas;

/// <summary>
/// Pan/zoom camera state in WORLD coordinates. The World column's children
/// live in world space and the camera transform reads OffsetX, OffsetY, Scale as
/// pan + uniform zoom.
/// </summary>
public partial class Camera : ObservableObject
{
    private const double MinContentViewportFraction = 0.25;
    private const double DefaultPanMargin = 200.0;
    private const double DegenerateBoundsFitScale = 1.0;
    private const double AnimDurationMs = 200.0;
    private const double WheelAnimDurationMs = 110.0;
    private const double FollowDeadZoneFraction = 0.16;
    private const double DefaultMinScale = 0.05;
    private const double ZoomStepRatio = 1.1;
    private const double ScaleEpsilon = 0.0001;
    private const int AnimationTickMs = 16;

    private readonly CameraController _controller = new();

    private bool _isSynchronizingSnapshot;
    private bool _snapshotChangedDuringSync;
    private int _animFrame;
    private DispatcherTimer? _animTimer;
    private Rect? _contentBounds;
    private Func<Rect?>? _fitBoundsProvider;

    [ObservableProperty] private bool _canFit;
    [ObservableProperty] private double _offsetX;
    [ObservableProperty] private double _offsetY;
    [ObservableProperty] private double _scale = 1.0;
    [ObservableProperty] private Size _viewportSize;
    public double MaxScale { get; set; } = 10.0;

    /// <summary>
    /// Raised when Offset or Scale changes, and when an animation ends. Changes made while
    /// syncing from the controller are coalesced into a single notification after the sync.
    /// </summary>
    public event EventHandler? SnapshotChanged;

    public bool IsAnimating => _controller.IsAnimating;
    public double MinContentDrawnPx { get; set; } = 0.0;
    public double PanMarginScreen { get; set; } = 0.0;
    public double MinScale { get; set; } = 0.0;
    public string ScaleDisplay => $"{Scale * 100:0}%";

    // Toolbar zoom-percentage entry range.
    public double MinZoomPercent { get; } = 5.0;
    public double MaxZoomPercent { get; } = 1000.0;

    /// <summary>
    /// Content-fit provider: returns the bounding rect (world coords) of the
    /// content to fit into view, or null when there is nothing to fit.
    /// </summary>
    public Func<Rect?>? FitBoundsProvider
    {
        get => _fitBoundsProvider;
        set
        {
            _fitBoundsProvider = value;
            // CanFit tracks whether a provider is set; a provider can still return null, which
            // ZoomToFit ignores.
            CanFit = value != null;
        }
    }

    private Point ViewportCenter => new(ViewportSize.Width / 2, ViewportSize.Height / 2);

    /// <summary>
    /// Content bounding rect in world coords; used only to clamp pan/zoom so the
    /// view can't run away from the content. Independent of any fit action.
    /// </summary>
    public Rect? ContentBounds
    {
        get => _contentBounds;
        // Each assignment re-clamps the current view at once against the new bounds.
        set { _contentBounds = value; ApplyContentClamp(); }
    }

    /// <summary>
    /// Sets each property from the controller; every setter's change handler pushes the value back
    /// into the controller and publishes, so the flag turns up to three notifications into one
    /// event after the finally block.
    /// </summary>
    private void SyncFromController()
    {
        _isSynchronizingSnapshot = true;
        try
        {
            OffsetX = _controller.OffsetX;
            OffsetY = _controller.OffsetY;
            Scale = _controller.Scale;
        }
        finally
        {
            _isSynchronizingSnapshot = false;
        }

        if (!_snapshotChangedDuringSync)
            return;

        _snapshotChangedDuringSync = false;
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// While a sync is running, only records that something changed; SyncFromController raises the
    /// single event afterwards. Outside a sync, property changes notify at once.
    /// </summary>
    private void PublishSnapshotChanged()
    {
        if (_isSynchronizingSnapshot)
        {
            _snapshotChangedDuringSync = true;
            return;
        }
        SnapshotChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The floor applies MinContentViewportFraction and MinContentDrawnPx to the content width.
    /// When no content bounds exist, width 0 is passed. When MinScale is not positive,
    /// DefaultMinScale is used.
    /// </summary>
    private double DeriveMinScale()
    {
        return WorldViewport.MinScaleForContent(
            _contentBounds?.Width ?? 0,
            MinContentDrawnPx,
            ViewportSize.Width,
            MinContentViewportFraction,
            MinScale > 0 ? MinScale : DefaultMinScale);
    }

    private double ClampScale(double scale) =>
        Math.Clamp(scale, DeriveMinScale(), MaxScale);

    [RelayCommand]
    private void ZoomIn()
    {
        ZoomAt(1, ViewportCenter);
    }

    [RelayCommand]
    private void ZoomOut()
    {
        ZoomAt(-1, ViewportCenter);
    }

    /// <summary>
    /// Sets absolute zoom = <paramref name="percent"/>% via
    /// <see cref="WorldViewport.OffsetForScaleAt"/>, anchored on
    /// <paramref name="anchor"/> (screen coords) when given, else the viewport
    /// center. Non-finite or non-positive input is ignored.
    /// </summary>
    public void ZoomToValue(double percent, Point? anchor = null)
    {
        // A non-finite or non-positive current Scale is also rejected, since OffsetForScaleAt
        // works from the present scale.
        if (!double.IsFinite(percent) || percent <= 0 || !double.IsFinite(Scale) || Scale <= 0)
            return;

        // ClampScale enforces the derived floor and the configured ceiling.
        var targetScale = ClampScale(percent / 100.0);
        var a = anchor ?? ViewportCenter;
        (double ox, double oy) =
            WorldViewport.OffsetForScaleAt(targetScale, a.X, a.Y, OffsetX, OffsetY, Scale);
        AnimateTo(targetScale, ox, oy);
    }

    [RelayCommand]
    private void ResetView()
        => ZoomToValue(100.0);

    [RelayCommand]
    private void ZoomToFit()
    {
        var bounds = FitBoundsProvider?.Invoke();
        if (bounds is null) return;
        AnimateToBounds(bounds.Value, 0.85, null);
    }

    /// <summary>
    /// Animate so that <paramref name="bounds"/> (world coords) fills the viewport,
    /// keeping its aspect ratio and leaving a margin, capped at MaxScale. No-op
    /// until the viewport has a real size (e.g. before the first layout pass).
    /// Degenerate bounds are centred at the default scale.
    /// </summary>
    public void AnimateToBounds(Rect bounds, double fillFraction = 0.85,
        double? topAlignPaddingWorld = null)
    {
        // Before layout, ViewportSize is zero and any fit scale would be meaningless.
        if (ViewportSize.Width <= 0 || ViewportSize.Height <= 0)
            return;

        // Zero or negative width or height cannot produce a fit ratio, so the rect's centre is
        // placed at the viewport centre at scale 1 (clamped). Example: centre (50, 20) in an
        // 800x600 viewport gives offset (400 - 50, 300 - 20) = (350, 280) at scale 1.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            var cx = bounds.X + bounds.Width / 2;
            var cy = bounds.Y + bounds.Height / 2;
            var degenerateScale = ClampScale(DegenerateBoundsFitScale);
            AnimateTo(degenerateScale,
                ViewportSize.Width / 2 - cx * degenerateScale,
                ViewportSize.Height / 2 - cy * degenerateScale);
            return;
        }

        var targetScale = WorldViewport.FitScale(bounds.Width, bounds.Height,
            ViewportSize.Width, ViewportSize.Height, fillFraction,
            DeriveMinScale(), MaxScale);
        var (offsetX, offsetY) = WorldViewport.FitOffset(
            bounds.X, bounds.Y, bounds.Width, bounds.Height,
            ViewportSize.Width, ViewportSize.Height, targetScale, topAlignPaddingWorld);
        AnimateTo(targetScale, offsetX, offsetY);
    }

    [RelayCommand]
    private void PanLeft() => Pan(CanvasInteractionConstants.PanStepPixels, 0);

    /// <summary>
    /// Positive Y moves the offset down, so content shifts down and the view appears to move up;
    /// the signs are the reverse of the view direction.
    /// </summary>
    [RelayCommand]
    private void PanUp() => Pan(0, CanvasInteractionConstants.PanStepPixels);

    [RelayCommand]
    private void PanDown() => Pan(0, -CanvasInteractionConstants.PanStepPixels);

    [RelayCommand]
    private void PanRight() => Pan(-CanvasInteractionConstants.PanStepPixels, 0);

    /// <summary>
    /// Keep the Scale and Offset inside bounds derived from the content, so the
    /// view is always anchored to real geometry and can't run far from origin.
    /// No-op until content bounds are known.
    /// </summary>
    private void ApplyContentClamp()
    {
        if (_contentBounds is not { } b) return;

        // Hard lower bound on scale so content can't shrink to a sliver.
        if (ViewportSize.Width > 0 && b.Width > 0)
        {
            // This floor passes 0 as the fallback, unlike DeriveMinScale, so it only takes effect
            // when content width and viewport width are both known.
            var minScale = WorldViewport.MinScaleForContent(
                b.Width, MinContentDrawnPx, ViewportSize.Width,
                MinContentViewportFraction, 0);
            Scale = Math.Clamp(Scale, minScale, MaxScale);
        }

        // When PanMarginScreen is not set, the margin is the larger of DefaultPanMargin and the
        // larger viewport side. For example, in an 800x600 viewport that is max(200, 800) = 800
        // px.
        var margin = PanMarginScreen > 0
            ? PanMarginScreen
            : Math.Max(DefaultPanMargin,
                Math.Max(ViewportSize.Width, ViewportSize.Height));
        ClampToWorldBounds(b.X, b.Y, b.Width, b.Height,
            ViewportSize.Width, ViewportSize.Height, margin);
    }

    public void ZoomAt(double delta, Point screenPoint)
    {
        // Direct zooms and pans cancel any running animation; otherwise the next tick would
        // overwrite the change.
        StopAnimation();
        _controller.ZoomAtStep(delta, screenPoint.X, screenPoint.Y,
            ZoomStepRatio,
            DeriveMinScale(), MaxScale, ScaleEpsilon);
        SyncFromController();
    }

    /// <summary>
    /// Cursor zoom by a multiplicative <paramref name="factor"/>, anchoring
    /// <paramref name="screenPoint"/>.
    /// </summary>
    public void ZoomAtFactor(double factor, Point screenPoint)
    {
        StopAnimation();
        _controller.ZoomAtFactor(factor, screenPoint.X, screenPoint.Y,
            DeriveMinScale(), MaxScale, ScaleEpsilon);
        SyncFromController();
    }

    /// <summary>
    /// Wheel-zoom path: computes the step zoom from the current animation target
    /// and animates towards the result; no-op when nothing would change.
    /// </summary>
    public void ZoomAtWheel(double delta, Point screenPoint)
    {
        // Starts from the animation target, not the current Scale, so wheel notches that come
        // quickly add up toward one destination rather than each starting again from a
        // half-finished frame.
        var anchorScale = _controller.AnimationTargetScale;
        var anchorOffsetX = _controller.AnimationTargetOffsetX;
        var anchorOffsetY = _controller.AnimationTargetOffsetY;
        var (targetScale, targetOffsetX, targetOffsetY) =
            WorldViewport.ZoomAt(delta, screenPoint.X, screenPoint.Y,
                anchorScale, anchorOffsetX, anchorOffsetY,
                ZoomStepRatio, DeriveMinScale(), MaxScale, ScaleEpsilon);
        // Exact equality is enough because an unchanged result means WorldViewport.ZoomAt returned
        // the anchor values untouched; in that case no animation is restarted.
        if (targetScale == anchorScale && targetOffsetX == anchorOffsetX
            && targetOffsetY == anchorOffsetY)
            return;

        _controller.StartAnimation(
            ClampScale(targetScale),
            targetOffsetX,
            targetOffsetY,
            QuantizeAnimDurationMilliseconds(WheelAnimDurationMs));
        StartAnimationTicking();
    }

    public void Pan(double deltaX, double deltaY)
    {
        StopAnimation();
        _controller.Pan(deltaX, deltaY);
        SyncFromController();
        // The clamp runs after syncing because it reads the properties that the sync has just
        // updated.
        ApplyContentClamp();
    }

    public void ClampToWorldBounds(double worldLeft, double worldTop,
        double worldWidth, double worldHeight,
        double viewportWidth, double viewportHeight, double marginScreen)
    {
        // Non-positive sizes would make the clamp range undefined, so the call is skipped and the
        // current view is kept.
        if (worldWidth <= 0 || worldHeight <= 0
            || viewportWidth <= 0 || viewportHeight <= 0) return;
        _controller.ClampToWorldBounds(worldLeft, worldTop, worldWidth, worldHeight,
            viewportWidth, viewportHeight, marginScreen);
        SyncFromController();
    }

    public void AnimateTo(double scale, double offsetX, double offsetY)
    {
        _controller.StartAnimation(ClampScale(scale), offsetX, offsetY,
            QuantizeAnimDurationMilliseconds(AnimDurationMs));
        StartAnimationTicking();
    }

    /// <summary>
    /// Rounds a duration to a whole number of timer ticks, at least one, so the last tick lands on
    /// the full duration. Example: 200 / 16 = 12.5 rounds to 12 ticks = 192 ms; 110 / 16 = 6.875
    /// rounds to 7 ticks = 112 ms.
    /// </summary>
    private static double QuantizeAnimDurationMilliseconds(double durationMilliseconds)
    {
        var tickCount = Math.Max(
            1,
            (int)Math.Round(durationMilliseconds / AnimationTickMs));
        return tickCount * AnimationTickMs;
    }

    /// <summary>
    /// The frame counter restarts on each new animation because the controller's StartAnimation
    /// sets a new start. The timer is created once and reused.
    /// </summary>
    private void StartAnimationTicking()
    {
        _animFrame = 0;
        if (_animTimer is null)
        {
            // Avalonia's UI-thread timer, started directly.
            _animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AnimationTickMs) };
            _animTimer.Tick += OnAnimationTick;
        }
        _animTimer.Start();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        _animFrame++;
        // Elapsed time is counted in frames times tick length rather than wall-clock time, so a
        // late timer slows the animation instead of skipping steps.
        _controller.AdvanceAnimation((double)(_animFrame * AnimationTickMs));
        SyncFromController();
        // The timer is stopped once the controller reports the animation is done, so ticks do not
        // keep running while the view is idle.
        // It then publishes once more, so listeners learn that the animation has ended even when
        // the last ticks moved nothing.
        if (!_controller.IsAnimating) { StopAnimation(); PublishSnapshotChanged(); }
    }

    public void StopAnimation()
    {
        _animTimer?.Stop();
        _controller.StopAnimation();
    }

    public Point ScreenToWorld(Point screen)
    {
        var (ox, oy) = WorldViewport.ScreenToWorld(
            screen.X, screen.Y, OffsetX, OffsetY, Scale);
        return new Point(ox, oy);
    }

    public Point WorldToScreen(Point world)
    {
        var (sx, sy) = WorldViewport.WorldToScreen(
            world.X, world.Y, OffsetX, OffsetY, Scale);
        return new Point(sx, sy);
    }

    /// <summary>
    /// A world point's SCREEN position under the current camera transform, i.e.
    /// where content that lives at (worldX, worldY) is drawn. Pure geometry over
    /// Scale/Offset — see <see cref="WorldViewport.WorldToScreen"/>.
    /// </summary>
    public Point ToScreenPoint(double worldX, double worldY)
    {
        var (sx, sy) = WorldViewport.WorldToScreen(
            worldX, worldY, OffsetX, OffsetY, Scale);
        return new Point(sx, sy);
    }

    /// <summary>
    /// Animate the camera to follow a WORLD point at the same magnification when
    /// the controller decides it has left the dead zone; otherwise no-op.
    /// </summary>
    public void FollowWorldPoint(double worldX, double worldY)
    {
        // The controller decides, using FollowDeadZoneFraction of the viewport, whether the point
        // has moved far enough to start an animation. The timer is only started when it reports
        // that it did.
        if (!_controller.TryFollowWorldPoint(worldX, worldY, ViewportSize.Width, ViewportSize.Height,
            FollowDeadZoneFraction, QuantizeAnimDurationMilliseconds(AnimDurationMs)))
            return;

        StartAnimationTicking();
    }

    /// <summary>
    /// Advances a follow with time supplied by the caller and does not use the internal timer.
    /// </summary>
    public void AdvanceFollow(double worldX, double worldY, double elapsedMilliseconds)
    {
        _controller.AdvanceFollow(
            worldX,
            worldY,
            ViewportSize.Width,
            ViewportSize.Height,
            FollowDeadZoneFraction,
            elapsedMilliseconds);
        SyncFromController();
    }

    /// <summary>
    /// Non-finite values are rejected by restoring the controller's value, which re-enters this
    /// handler with a finite number. Finite values are written through to the controller, so the
    /// controller and the properties stay in step.
    /// </summary>
    partial void OnOffsetXChanged(double value)
    {
        if (!double.IsFinite(value))
        {
            OffsetX = _controller.OffsetX;
            return;
        }
        _controller.OffsetX = value;
        PublishSnapshotChanged();
    }

    partial void OnOffsetYChanged(double value)
    {
        if (!double.IsFinite(value))
        {
            OffsetY = _controller.OffsetY;
            return;
        }
        _controller.OffsetY = value;
        PublishSnapshotChanged();
    }

    /// <summary>
    /// Same non-finite guard as the offsets; also refreshes ScaleDisplay, which is derived from
    /// Scale and would otherwise show a stale percentage.
    /// </summary>
    partial void OnScaleChanged(double value)
    {
        if (!double.IsFinite(value))
        {
            Scale = _controller.Scale;
            return;
        }
        _controller.Scale = value;
        OnPropertyChanged(nameof(ScaleDisplay));
        PublishSnapshotChanged();
    }

    partial void OnViewportSizeChanged(Size value)
    {
        // Resizing the viewport changes both the scale floor and the default pan margin, so the
        // clamp runs again.
        ApplyContentClamp();
    }
}
