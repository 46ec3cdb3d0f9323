using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Keeps a peek tab's input from reaching the window behind it. Wheel is always consumed: the peek overlays the canvas, and a wheel over it must not zoom the canvas. Press is consumed everywhere except on buttons, so clicking anything outside them can never drive the backdrop, while the overlay's own buttons keep working.
/// </summary>
public static class PeekInputContainment
{
    public static void Attach(InputElement root)
    {
        // Static lambdas capture nothing, so attaching twice adds a second identical handler,
        // which does no harm.
        root.PointerWheelChanged += static (_, e) => e.Handled = true;
        root.PointerPressed += static (_, e) =>
        {
            // The ancestor search includes the source itself, so a press on a Button or anywhere
            // inside its template stays unhandled and the button gets its click.
            if (e.Source is Visual visual && visual.FindAncestorOfType<Button>() is not null)
            {
                return;
            }

            // Marking the press handled stops it bubbling past the peek root to the canvas behind
            // it.
            e.Handled = true;
        };
    }
}
