using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using static Avalonia.Threading.Dispatcher;
using System;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas;

/// <summary>
/// Screen overlay that lets the user pick any desktop pixel. Windows only
/// (Avalonia has no pixel-read capability for the desktop on any platform).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DropperOverlay : EyedropperOverlay
{
    internal static DropperOverlay Open(Window parent, Action<Color> onPicked)
    {
        var overlay = new DropperOverlay();
        overlay.ColorPicked += onPicked;

        // Cover the display the parent window is on. ScreenFromVisual picks the
        // monitor the parent sits on, falling back to the primary monitor.
        // Size is in Avalonia device-independent pixels.
        var allScreens = parent.Screens;
        // The parent may be off any screen, so the lookup falls back to the primary monitor. When
        // no screens are available at all, the fixed size below is used instead.
        var target = allScreens?.ScreenFromVisual(parent) ?? allScreens?.Primary;
        if (target is not null)
        {
            overlay.Position = target.Bounds.Position;
            // Bounds are in physical pixels while Width and Height are device-independent. For
            // example, 3840 wide at scaling 1.5 gives 2560.
            overlay.Width = target.Bounds.Width / target.Scaling;
            overlay.Height = target.Bounds.Height / target.Scaling;
        }
        else
        {
            overlay.Position = new PixelPoint(0, 0);
            overlay.Width = 3840;
            overlay.Height = 2160;
        }

        // Showing with a parent ties the overlay to the picker window. Activate gives it keyboard
        // focus so Escape is received.
        overlay.Show(parent);
        overlay.Activate();
        return overlay;
    }

    protected override Color SampleUnderPointer(PointerEventArgs e) => ColorSampler.SampleAtCursor();
}
