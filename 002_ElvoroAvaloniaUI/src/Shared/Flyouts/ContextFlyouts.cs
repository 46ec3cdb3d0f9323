using System.Windows.Input;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shared.Flyouts;

/// <summary>
/// Builds and shows the app's right-click menus: menu items for an action or a command, and a
/// menu flyout opened at the pointer over a target.
/// </summary>
public static class ContextFlyouts
{
    /// <summary>A menu item that runs <paramref name="onClick"/>.</summary>
    public static MenuItem Item(string header, Action onClick)
    {
        ArgumentNullException.ThrowIfNull(onClick);
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>A menu item bound to <paramref name="command"/>; it follows the command's CanExecute.</summary>
    public static MenuItem Item(string header, ICommand command, object? parameter = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new MenuItem { Header = header, Command = command, CommandParameter = parameter };
    }

    /// <summary>
    /// Opens a menu of <paramref name="items"/> (menu items and separators) at the pointer over
    /// <paramref name="target"/>; null when there is nothing to show.
    /// </summary>
    public static MenuFlyout? Show(Control target, IEnumerable<Control> items)
    {
        ArgumentNullException.ThrowIfNull(target);
        var entries = items?.Where(item => item is not null).ToList() ?? [];
        // Leading, trailing and doubled separators are dropped, so conditional item lists never
        // show an empty rule.
        var trimmed = new List<Control>();
        foreach (var entry in entries)
        {
            if (entry is Separator && (trimmed.Count == 0 || trimmed[^1] is Separator))
                continue;
            trimmed.Add(entry);
        }

        while (trimmed.Count > 0 && trimmed[^1] is Separator)
            trimmed.RemoveAt(trimmed.Count - 1);
        if (trimmed.Count == 0)
            return null;

        var flyout = new MenuFlyout();
        foreach (var entry in trimmed)
            flyout.Items.Add(entry);
        flyout.ShowAt(target, showAtPointer: true);
        return flyout;
    }

    /// <inheritdoc cref="Show(Control, IEnumerable{Control})"/>
    public static MenuFlyout? Show(Control target, params Control[] items) =>
        Show(target, (IEnumerable<Control>)items);
}
