using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Diagnostics;

namespace Elvoro.AvaloniaUI.Interactivity;

#nullable enable
/// <summary>
/// Everything a dockable shell panel shares for undocking into its own live tool window: the screen capture the tear-off window is built from, and the continuous move-drag that starts the move. Factored so the docked panels do not each carry their own copy of the same capture/drag/log code.
/// </summary>
public static class PanelUndock
{
    private static readonly ILogger Log = AppLogging.CreateLoggerSafe("PanelUndock");

    /// <summary>
    /// Capture where a shell panel currently sits before the tool window that will host it is built: the screen position of its top-left corner, and its size. No host, or a panel that cannot be placed relative to it, yields no position and a zero size.
    /// </summary>
    /// <param name="panel">The docked panel being captured.</param>
    /// <param name="host">The window that owns the panel; null for a headless arrangement (tests) or a panel not currently shown.</param>
    public static (PixelPoint? ScreenTopLeft, double Width, double Height) CaptureBounds(Control panel, Window? host)
    {
        // TranslatePoint yields null when the panel and host share no visual root, for example a
        // panel that is detached or shown in another window; that case falls through to the empty
        // capture.
        if (host != null && panel.TranslatePoint(new Point(0, 0), host) is { } topLeft)
        {
            // PointToScreen converts to physical screen pixels while Width and Height stay in
            // device-independent units, so on a 150% scaled monitor a 200-wide panel still reports
            // 200 here.
            return (host.PointToScreen(topLeft), panel.Bounds.Width, panel.Bounds.Height);
        }

        // A zero size tells the caller there is no captured size, so it can fall back to the
        // window's own sizing rather than open at 0 x 0.
        return (null, 0, 0);
    }

    /// <summary>
    /// Hand a continuous move-drag to a newly shown tool window, passing the original pointer-press args straight through so the window follows the pointer the user is already holding down. A failed hand-off is logged and reported as false; the window then simply stays where it opened.
    /// </summary>
    public static bool TryBeginMoveDrag(Window window, PointerPressedEventArgs pointerPress)
    {
        try
        {
            // BeginMoveDrag needs the press that is still active; args from a released or stale
            // press throw or do nothing depending on the platform.
            window.BeginMoveDrag(pointerPress);
            return true;
        }
        catch (Exception failure)
        {
            // Only the exception type is logged, keeping the message out of the log; the drag
            // failing is harmless because the window is already shown.
            Log.LogWarning("Tear-off move-drag hand-off failed ({ExceptionType})", failure.GetType().Name);
            return false;
        }
    }
}
