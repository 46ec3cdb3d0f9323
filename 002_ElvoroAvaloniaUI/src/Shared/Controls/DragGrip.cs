using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace Elvoro.AvaloniaUI.Shared.Controls;

/// <summary>
/// The handle a row is dragged by: six dots under a move cursor. Reordering reads presses on it
/// through the list's grip class, so the grip itself only draws and sets the cursor.
/// </summary>
public class DragGrip : Decorator
{
    public DragGrip()
    {
        Cursor = new Cursor(StandardCursorType.SizeAll);
        Classes.Add("drag-grip");
        Child = new PhosphorIcon
        {
            Icon = "dots-six-vertical",
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        ToolTip.SetTip(this, "Drag to reorder");
    }
}
