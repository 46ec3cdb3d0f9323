using System;
using Avalonia;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// One canvas drag as a small state machine: Idle, Pressed, Dragging. Idle until the pointer is
/// pressed; once it moves past the screen-pixel threshold the drag is Dragging, and every pointer
/// move goes to the drag-moved callback. On release the matching callback fires (committed while
/// dragging, clicked while only pressed) and the drag returns to Idle. <see cref="Cancel"/> fires
/// only the cancel callback.
/// </summary>
public sealed class DragInteraction
{
    public DragPhase Phase { get; private set; }

    /// <summary>
    /// Pressed and Dragging both count as active; only Dragging counts as dragging.
    /// </summary>
    public bool IsActive => Phase != DragPhase.Idle;

    public bool IsDragging => Phase == DragPhase.Dragging;

    /// <summary>Where the pointer went down.</summary>
    public Point PressPoint { get; private set; }

    /// <summary>Latest known pointer position.</summary>
    public Point LastPoint { get; private set; }

    /// <summary>Squared distance the pointer has travelled from the press point.</summary>
    public double TravelSquared
    {
        // Left squared so callers compare against a squared radius without a square root.
        get
        {
            double dx = LastPoint.X - PressPoint.X;
            double dy = LastPoint.Y - PressPoint.Y;
            return (dx * dx) + (dy * dy);
        }
    }

    /// <summary>
    /// Arm from a pointer press. Every callback is optional.
    /// </summary>
    public void Arm(
        double x,
        double y,
        Action<double, double>? dragStarted = null,
        Action<double, double>? dragMoved = null,
        Action<double, double>? committed = null,
        Action? canceled = null,
        Action<double, double>? clicked = null)
    {
        // Re-arming while a drag is live cancels it first, so the old cancel callback fires before
        // the new callbacks replace it.
        if (IsActive) Cancel();
        Phase = DragPhase.Pressed;
        var point = new Point(x, y);
        LastPoint = point;
        PressPoint = point;
        _dragStarted = dragStarted;
        _dragMoved = dragMoved;
        _committed = committed;
        _canceled = canceled;
        _clicked = clicked;
    }

    /// <summary>
    /// Start an already-grabbed drag. No threshold applies; every <see cref="Move"/> drives <c>dragMoved</c>.
    /// </summary>
    public void Begin(
        double x,
        double y,
        Action<double, double>? dragMoved = null,
        Action<double, double>? committed = null,
        Action? canceled = null)
    {
        if (IsActive) Cancel();
        Phase = DragPhase.Dragging;
        var point = new Point(x, y);
        LastPoint = point;
        PressPoint = point;
        _dragStarted = null;
        _dragMoved = dragMoved;
        _committed = committed;
        _canceled = canceled;
        _clicked = null;
    }

    /// <summary>
    /// A pointer move while armed/dragging. Promotes Pressed to Dragging once travel passes the
    /// threshold (invoking drag-started), then drives drag-moved on every later move.
    ///
    /// <c>thresholdScale</c> multiplies the pre-threshold delta, so a caller moving in canvas
    /// coordinates can pass its canvas scale and keep the threshold in screen pixels at any zoom.
    /// See <see cref="DragThreshold"/>.
    /// </summary>
    public void Move(double x, double y, double thresholdScale = 1.0)
    {
        if (Phase == DragPhase.Idle) return;
        LastPoint = new Point(x, y);
        if (Phase == DragPhase.Pressed)
        {
            // Example: at canvas scale 2, a 2-unit canvas move is 4 screen pixels, which just
            // reaches the threshold.
            double dx = (x - PressPoint.X) * thresholdScale;
            double dy = (y - PressPoint.Y) * thresholdScale;
            // The move that crosses the threshold only fires drag-started; drag-moved begins on
            // the next move.
            if (!DragThreshold.Exceeded(dx, dy)) return;
            Phase = DragPhase.Dragging;
            _dragStarted?.Invoke(x, y);
            return;
        }
        _dragMoved?.Invoke(x, y);
    }

    /// <summary>Release at the last known position, firing the committed (dragging) or clicked (pressed-only) callback.</summary>
    public void Release() => Release(LastPoint.X, LastPoint.Y);

    /// <summary>Release at an explicit position, firing the committed (dragging) or clicked (pressed-only) callback.</summary>
    public void Release(double x, double y)
    {
        if (Phase == DragPhase.Idle) return;
        LastPoint = new Point(x, y);
        // Captured before Reset clears the fields; the callback runs after Reset, so it may safely
        // call Arm or Begin again.
        var commit = Phase == DragPhase.Dragging ? _committed : _clicked;
        Reset();
        commit?.Invoke(x, y);
    }

    /// <summary>Abort an in-flight drag, firing only the cancel callback.</summary>
    public void Cancel()
    {
        if (Phase == DragPhase.Idle) return;
        // Read before Reset for the same reason: the cancel callback sees Idle and may re-arm.
        var cancel = _canceled;
        Reset();
        cancel?.Invoke();
    }

    private void Reset()
    {
        Phase = DragPhase.Idle;
        _dragStarted = null;
        _dragMoved = null;
        _committed = null;
        _canceled = null;
        _clicked = null;
    }

    private Action<double, double>? _clicked;
    private Action<double, double>? _committed;
    private Action? _canceled;
    private Action<double, double>? _dragMoved;
    private Action<double, double>? _dragStarted;
}
