/*
 * Enumerations naming raw input kinds: pointer move, press and release of the left, right and
 * middle buttons, and key down or up.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace XamlMcp.Avalonia.Compat;

public enum RawPointerKind
{
    Move,
    LeftButtonDown,
    LeftButtonUp,
    RightButtonDown,
    RightButtonUp,
    MiddleButtonDown,
    MiddleButtonUp
}

public enum RawKeyKind
{
    KeyDown,
    KeyUp
}
