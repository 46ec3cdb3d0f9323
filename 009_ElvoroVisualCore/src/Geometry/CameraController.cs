/*
 * Holds a camera's pan offset and zoom scale and changes them in three ways: immediate zoom and
 * pan through WorldViewport, a timed eased animation toward a target, and a smoothed follow of a
 * world point. Zoom, pan and a follow step each stop any running animation first, so the latest
 * input wins. StartAnimation snapshots the start and end values, and repeated AdvanceAnimation
 * calls apply them. Setters drop non-finite values, so a NaN or infinity leaves the previous value
 * in place.
 */
namespace Elvoro.VisualCore.Geometry;

public sealed class CameraController
{
    private double _offsetX;
    private double _offsetY;
    private double _scale = 1.0;

    public double OffsetX
    {
        get => _offsetX;
        set { if (double.IsFinite(value)) _offsetX = value; }
    }

    public double OffsetY
    {
        get => _offsetY;
        set { if (double.IsFinite(value)) _offsetY = value; }
    }

    public double Scale
    {
        get => _scale;
        set { if (double.IsFinite(value)) _scale = value; }
    }

    public bool IsAnimating { get; private set; }

    // Animation fields
    private double _animationFromOffsetX;
    private double _animationFromOffsetY;
    private double _animationFromScale;
    private double _animationDurationMilliseconds = 1.0;
    private double _animationToOffsetX;
    private double _animationToOffsetY;
    private double _animationToScale;

    /// <summary>
    /// While animating, these report the destination rather than the in-between value, so a caller
    /// can build the next target, such as another zoom step, from where the camera is heading.
    /// </summary>
    public double AnimationTargetScale => IsAnimating ? _animationToScale : Scale;
    public double AnimationTargetOffsetX => IsAnimating ? _animationToOffsetX : OffsetX;
    public double AnimationTargetOffsetY => IsAnimating ? _animationToOffsetY : OffsetY;

    public void ZoomAtStep(
        double delta,
        double screenX,
        double screenY,
        double stepFactor,
        double minScale,
        double maxScale,
        double minDelta)
    {
        StopAnimation();
        var (s, ox, oy) = WorldViewport.ZoomAt(delta, screenX, screenY, Scale, OffsetX, OffsetY, stepFactor, minScale, maxScale, minDelta);
        Scale = s;
        OffsetX = ox;
        OffsetY = oy;
    }

    public void ZoomAtFactor(double factor, double screenX, double screenY, double minScale, double maxScale, double minDelta)
    {
        StopAnimation();
        // A delta of 1.0 with the factor passed as step factor turns the step-based zoom into one
        // zoom by that factor.
        var (s, ox, oy) = WorldViewport.ZoomAt(1.0, screenX, screenY, Scale, OffsetX, OffsetY, factor, minScale, maxScale, minDelta);
        Scale = s;
        OffsetX = ox;
        OffsetY = oy;
    }

    public void Pan(double deltaX, double deltaY)
    {
        StopAnimation();
        OffsetX += deltaX;
        OffsetY += deltaY;
    }

    public void ClampToWorldBounds(double worldLeft, double worldTop, double worldWidth, double worldHeight, double viewportWidth, double viewportHeight, double marginScreen)
    {
        // Non-positive world or viewport sizes leave the offsets untouched.
        if (worldWidth <= 0 || worldHeight <= 0 || viewportWidth <= 0 || viewportHeight <= 0) return;
        OffsetX = WorldViewport.ClampPanAxis(OffsetX, worldLeft, worldWidth, viewportWidth, marginScreen, Scale);
        OffsetY = WorldViewport.ClampPanAxis(OffsetY, worldTop, worldHeight, viewportHeight, marginScreen, Scale);
    }

    public void StartAnimation(double targetScale, double targetOffsetX, double targetOffsetY, double durationMilliseconds)
    {
        if (!double.IsFinite(targetScale) || !double.IsFinite(targetOffsetX) || !double.IsFinite(targetOffsetY) ||
            !double.IsFinite(durationMilliseconds))
            return;

        _animationFromScale = Scale;
        _animationFromOffsetX = OffsetX;
        _animationFromOffsetY = OffsetY;
        _animationToScale = targetScale;
        _animationToOffsetX = targetOffsetX;
        _animationToOffsetY = targetOffsetY;
        // Durations below 1 ms, including zero and negative ones, become 1 ms, which also keeps
        // the division in AdvanceAnimation away from zero.
        _animationDurationMilliseconds = Math.Max(1.0, durationMilliseconds);
        IsAnimating = true;
    }

    /// <summary>
    /// Takes time elapsed since StartAnimation, not since the last frame, because progress is
    /// measured from the saved start values on each call. Example: duration 400 ms and elapsed 200
    /// give raw progress 0.5, eased 1 − 0.5³ = 0.875 of the way. Returns true whenever a frame was
    /// applied, including the final one that clears IsAnimating.
    /// </summary>
    public bool AdvanceAnimation(double elapsedMilliseconds)
    {
        if (!IsAnimating || !double.IsFinite(elapsedMilliseconds)) return false;
        var rawProgress = Math.Clamp(elapsedMilliseconds / _animationDurationMilliseconds, 0.0, 1.0);
        var eased = AnimMath.EaseOutCubic(rawProgress);
        Scale = AnimMath.LerpDouble(_animationFromScale, _animationToScale, eased);
        OffsetX = AnimMath.LerpDouble(_animationFromOffsetX, _animationToOffsetX, eased);
        OffsetY = AnimMath.LerpDouble(_animationFromOffsetY, _animationToOffsetY, eased);
        if (rawProgress >= 1.0)
            IsAnimating = false;
        return true;
    }

    public void StopAnimation() => IsAnimating = false;

    public void AdvanceFollow(double worldX, double worldY, double viewportWidth, double viewportHeight, double deadZoneFraction, double elapsedMilliseconds)
    {
        var result = WorldViewport.FollowOffset(worldX, worldY, OffsetX, OffsetY, Scale, viewportWidth, viewportHeight, deadZoneFraction);
        // A null result leaves the offsets and any running animation unchanged.
        if (!result.HasValue) return;
        var (fx, fy) = result.Value;
        StopAnimation();
        // Exponential smoothing with a 120 ms half-life, so motion does not depend on frame rate:
        // 120 ms gives t = 0.5, 240 ms gives 0.75, and zero or negative elapsed time gives t = 0,
        // no movement.
        var t = 1.0 - Math.Pow(0.5, Math.Max(0, elapsedMilliseconds) / 120.0);
        OffsetX = AnimMath.LerpDouble(OffsetX, fx, t);
        OffsetY = AnimMath.LerpDouble(OffsetY, fy, t);
    }

    public bool TryFollowWorldPoint(double worldX, double worldY, double viewportWidth, double viewportHeight, double deadZoneFraction, double durationMilliseconds)
    {
        var result = WorldViewport.FollowOffset(worldX, worldY, OffsetX, OffsetY, Scale, viewportWidth, viewportHeight, deadZoneFraction);
        if (!result.HasValue) return false;
        var (fx, fy) = result.Value;
        // Passing the current Scale animates only the offsets and keeps the zoom.
        StartAnimation(Scale, fx, fy, durationMilliseconds);
        return true;
    }
}
