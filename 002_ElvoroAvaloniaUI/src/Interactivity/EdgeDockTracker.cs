using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Tracks a window being dragged and reports the edge it came to rest against. Avalonia has no pointer-state event to hook — a move-drag is owned by the OS — so the drag's end is inferred: 
/// the frame coming within the dock zone of an edge of the target window while the drag button is still down is the "armed" dock;
/// <see cref="WindowsDragButtonState"/> then notices the button has come up (Windows), or a short silence without a move passes (elsewhere).
/// </summary>
public sealed class EdgeDockTracker
{
    public EdgeDockTracker(Window window, Action<DockSide> onDropped, Func<bool>? canDock = null)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _onDropped = onDropped ?? throw new ArgumentNullException(nameof(onDropped));
        _canDock = canDock;
    }

    public void Attach()
    {
        // The handlers are never removed; Attach should be called once per tracker.
        _window.PositionChanged += (_, _) =>
        {
            _lastPositionChangedUtc = DateTime.UtcNow;
            UpdateEdgeDockTracking();
        };
        _window.Closed += (_, _) => Disarm();
    }

    private bool IsDragButtonStillDown()
    {
        if (OperatingSystem.IsWindows())
            return WindowsDragButtonState.IsLeftButtonDown;
        // Example: a tick 150 ms ago counts as still down; one 200 ms or more ago counts as
        // released.
        return DateTime.UtcNow - _lastPositionChangedUtc < NonWindowsDragReleaseSilence;
    }

    private static PixelRect FrameBoundsOf(Window window)
    {
        // A non-positive scaling is treated as 1 so the frame size never collapses to zero or goes
        // negative.
        double scale = window.DesktopScaling <= 0 ? 1.0 : window.DesktopScaling;
        // FrameSize includes decorations when known; ClientSize is the fallback, so bounds may be
        // slightly small.
        Size size = window.FrameSize ?? window.ClientSize;
        return new PixelRect(window.Position, new PixelSize(
            (int)(size.Width * scale),
            (int)(size.Height * scale)));
    }

    private Window? DockTargetWindow =>
        _window.Owner as Window
        ?? (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    private void UpdateEdgeDockTracking()
    {
        // Every position tick also feeds hover suppression, even when no dock target exists.
        FloatingWindowMoveDrag.MarkTick();
        var target = DockTargetWindow;
        if (target is null || !target.IsVisible || target.WindowState == WindowState.Minimized)
        {
            if (_armedSide is not null) Disarm();
            return;
        }

        var targetFrame = FrameBoundsOf(target);
        var panelFrame = FrameBoundsOf(_window);
        int leftDistance = Math.Abs(panelFrame.X - targetFrame.X);
        int rightDistance = Math.Abs(panelFrame.Right - targetFrame.Right);
        int nearestEdge = Math.Min(leftDistance, rightDistance);
        // Only horizontal edges dock; the panel must also share some vertical span with the
        // target.
        bool verticallyOverlaps = panelFrame.Y < targetFrame.Bottom && panelFrame.Bottom > targetFrame.Y;

        // Arm/disarm hysteresis: once armed, keep the arm through a looser delta than the one that arms it.
        int zoneThreshold = _armedSide is null ? DockZoneThreshold : DockZoneExitThreshold;
        // Example: an unarmed panel 45 px from an edge stays unarmed, but once armed it holds
        // until 52 px.
        if (!(nearestEdge <= zoneThreshold && verticallyOverlaps))
        {
            _hasLeftDockZone = true;

            // Outside the dock zone: nothing stays armed.
            if (_armedSide is not null) Disarm();
            return;
        }

        // On a tie, the left edge wins.
        var side = leftDistance <= rightDistance ? DockSide.Left : DockSide.Right;
        if (_armedSide == side)
        {
            // Re-armed on the same side: a button already up means the drag ended here, so drop.
            if (!IsDragButtonStillDown())
            {
                Disarm();
                _onDropped(side);
            }
            return;
        }
        // A veto disarms even a side that was armed, so a blocked dock never shows a hint.
        if (_canDock?.Invoke() == false)
        {
            Disarm();
            return;
        }
        if (IsDragButtonStillDown() && _hasLeftDockZone)
        {
            Arm(target, side);
            return;
        }

        // Reached when the button is up or the zone was never left; a drop on the previously armed
        // side still fires. Because the same-side case returned above, this is only a side change.
        if (_armedSide is { } previous)
        {
            Disarm();
            _onDropped(previous);
        }
    }

    private void Arm(Window target, DockSide side)
    {
        if (target is IDockEdgeHintHost hintHost)
        {
            hintHost.ShowDockEdgeHint(side == DockSide.Left);
            _armedHintHost = hintHost;
        }
        _armedSide = side;
        // One timer is created lazily and reused; it also catches a release that produces no
        // further position tick.
        if (_releaseTimer is null)
        {
            _releaseTimer = new DispatcherTimer { Interval = DragReleasePollInterval };
            _releaseTimer.Tick += (_, _) =>
            {
                if (IsDragButtonStillDown()) return;
                // Copied before Disarm clears it, so the drop callback gets the side.
                var armed = _armedSide;
                Disarm();
                if (armed is { } droppedSide)
                {
                    _onDropped(droppedSide);
                }
            };
        }
        _releaseTimer.Start();
    }

    private void Disarm()
    {
        _releaseTimer?.Stop();
        _armedSide = null;
        _armedHintHost?.HideDockEdgeHint();
        _armedHintHost = null;
    }

    /// <summary>
    /// Off Windows there is no button-state query, so this long without a PositionChanged tick counts as the drag button having come up.
    /// </summary>
    private static readonly TimeSpan NonWindowsDragReleaseSilence = TimeSpan.FromMilliseconds(200);

    private static readonly TimeSpan DragReleasePollInterval = TimeSpan.FromMilliseconds(80);

    private const int DockZoneThreshold = 40;
    private const int DockZoneExitThreshold = 52;

    private readonly Window _window;
    private readonly Action<DockSide> _onDropped;
    private readonly Func<bool>? _canDock;
    // A window that starts inside the zone would arm a dock on the very first tick, 
    // before any real movement; only arming after the window has left the zone makes inward motion the gesture that arms it.
    private bool _hasLeftDockZone;
    private DateTime _lastPositionChangedUtc = DateTime.UtcNow;
    private DockSide? _armedSide;
    private IDockEdgeHintHost? _armedHintHost;
    private DispatcherTimer? _releaseTimer;
}
