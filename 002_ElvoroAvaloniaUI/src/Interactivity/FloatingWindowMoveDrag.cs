using System;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Records PositionChanged ticks during a move-drag so canvas cards can back off from hover events while a window moves.
///
/// Why expire at 150ms idle: the ticks cluster while the window moves and go silent on release, 
/// so a short timer end-detects the drag without waiting for a pointer-button-up signal.
/// </summary>
internal static class FloatingWindowMoveDrag
{
    /// <summary>How long idle after the last PositionChanged tick before dragging ends.</summary>
    private static readonly TimeSpan IdleExpiry = TimeSpan.FromMilliseconds(150);
    private static DispatcherTimer? _expiryTimer;
    public static bool IsActive { get; private set; }

    /// <summary>Hover events suppressed while a move-drag was active.</summary>
    public static long DiagnosticSuppressedHoverTicks { get; private set; }

    public static void MarkTick()
    {
        IsActive = true;
        if (_expiryTimer is null)
        {
            _expiryTimer = new DispatcherTimer { Interval = IdleExpiry };
            _expiryTimer.Tick += (_, _) =>
            {
                // Stopped here so an idle window does not keep ticking.
                _expiryTimer.Stop();
                IsActive = false;
            };
        }

        // Stop then Start restarts the interval, so expiry is always 150 ms after the latest tick.
        _expiryTimer.Stop();
        _expiryTimer.Start();
    }

    /// <summary>
    /// True while the move-drag is active; each true answer is counted in <see cref="DiagnosticSuppressedHoverTicks"/>.
    /// </summary>
    public static bool ShouldSuppressHover()
    {
        if (!IsActive)
        {
            return false;
        }
        // Counted only when suppression is true.
        DiagnosticSuppressedHoverTicks++;
        return true;
    }
}
