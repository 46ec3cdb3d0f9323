namespace Elvoro.AvaloniaUI.Interactivity;

#nullable enable
using System;
using Avalonia;

/// <summary>
/// The request a dockable shell panel's dedicated undock handle raises: its screen position as of the press, and the press of the handle itself, which the tool window hands back to Avalonia's drag logic so the move-drag follows the pointer the user is holding.
/// </summary>
public sealed class PanelUndockRequestedEventArgs : EventArgs
{
    /// <summary>
    /// Null when the handle's host could not be placed on screen, matching the empty result of
    /// PanelUndock.CaptureBounds.
    /// </summary>
    public PixelPoint? ScreenPosition { get; init; }

    /// <summary>
    /// Null when the request was not raised by a pointer press, and then no move-drag can be handed
    /// off.
    /// </summary>
    public Avalonia.Input.PointerPressedEventArgs? DragPointer { get; init; }
}
