/*
 * Turns a grip control into a horizontal drag handle that sets a panel's Width. Attach keeps the
 * resize state (resizing flag, start X, start width) in locals captured by the four pointer
 * handlers, so each grip gets its own state. A left-button press records the start point in
 * top-level coordinates and captures the pointer. Moves beyond a small dead zone resize the panel.
 * A release or a loss of capture ends the resize and fires the completed callback once.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Elvoro.AvaloniaUI.Interactivity;

public static class PanelResizeGrip
{
    // A press registers wherever it lands inside the grip's hit area; only pointer travel beyond this many device-independent pixels counts as resizing,
    // so a sloppy click on the grip does not resize the panel.
    internal const double ResizeActivationDistance = 12;

    public static void Attach(
        Control grip,
        Control panel,
        Visual coordinateRoot,
        double minWidth,
        double maxWidth,
        bool fromLeftEdge = false,
        Action? onResizeStarted = null,
        Action<double>? onResizeMoved = null,
        Action? onResizeCompleted = null)
    {
        bool resizing = false;
        double startX = 0;
        double startWidth = 0;

        // Measured against the grip's current top level, falling back to the supplied root.
        Visual GripCoordinateRoot() =>
            TopLevel.GetTopLevel(grip) ?? coordinateRoot;

        grip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed)
            {
                return;
            }

            resizing = true;
            onResizeStarted?.Invoke();
            // Start X and width are measured after onResizeStarted runs, so any layout change made
            // there is already in the start width.
            startX = e.GetPosition(GripCoordinateRoot()).X;
            startWidth = panel.Bounds.Width;
            // Capture keeps move and release events coming to the grip after the pointer leaves
            // its small hit area.
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!resizing)
            {
                return;
            }

            double delta = e.GetPosition(GripCoordinateRoot()).X - startX;
            double magnitude = Math.Abs(delta);
            // Inside the dead zone nothing changes; moving back into it leaves the width where the
            // last move put it.
            if (magnitude <= ResizeActivationDistance)
            {
                return;
            }

            // The dead zone is subtracted so the width does not jump when resizing starts: start
            // width 300 and +20 px gives delta 8 and width 308, or 292 when fromLeftEdge.
            delta = Math.Sign(delta) * (magnitude - ResizeActivationDistance);
            if (fromLeftEdge)
            {
                delta = -delta;
            }

            double requestedWidth = startWidth + delta;
            panel.Width = Math.Clamp(requestedWidth, minWidth, maxWidth);
            // The callback gets the unclamped width, which can fall outside the range applied to
            // panel.Width.
            onResizeMoved?.Invoke(requestedWidth);
        };
        grip.PointerReleased += (_, e) =>
        {
            bool wasResizing = resizing;
            resizing = false;
            if (wasResizing)
            {
                onResizeCompleted?.Invoke();
            }

            // Resizing is cleared before capture is released, so if capture loss fires afterwards
            // its handler sees false and does not complete a second time.
            e.Pointer.Capture(null);
        };
        // Ends a resize even when capture is lost without a release reaching the grip.
        grip.PointerCaptureLost += (_, _) =>
        {
            bool wasResizing = resizing;
            resizing = false;
            if (wasResizing)
            {
                onResizeCompleted?.Invoke();
            }
        };
    }
}
