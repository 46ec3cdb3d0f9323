/*
 * Builds, in code, the row templates for saved and recoverable layouts in the main window. Two
 * thin factory methods pass a detail binding path, button labels and a secondary command path to
 * one shared grid builder. Each row binds against the data context it receives, so that item needs
 * Title, the chosen detail property and the bound commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Elvoro.AvaloniaUI.Interactivity;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindow : Window, IDockEdgeHintHost
{
    /// <summary>
    /// Row for a saved layout: title, secondary details line, and the
    /// Open / Move to folder actions.
    /// </summary>
    private static Control BuildOpenLayout() =>
        BuildLayoutRow("Details", "Open", "Move to folder…", "MoveToFolderCommand");

    /// <summary>
    /// Row for a recoverable layout: title, recovery details line, and the
    /// Restore / Discard actions.
    /// </summary>
    private static Control BuildRestoreLayout() =>
        BuildLayoutRow("RecoveryDetails", "Restore", "Discard", "DiscardCommand");

    private static Grid BuildLayoutRow(string detailPath, string primaryLabel, string secondaryLabel, string secondaryCommandPath)
    {
        // The star column gives the text stack the remaining width, while the two Auto columns
        // size the buttons to their content.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8,
        };

        var text = new StackPanel { Spacing = 2 };

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var detail = new TextBlock { FontSize = 11 };
        detail.Bind(TextBlock.TextProperty, new Binding(detailPath));
        // The brush comes from a resource observable, so the detail colour follows changes to that
        // resource, such as a theme switch.
        detail.Bind(TextBlock.ForegroundProperty, detail.GetResourceObservable("TextFillColorSecondaryBrush"));
        text.Children.Add(detail);

        grid.Children.Add(text);

        var primary = new Button { Content = primaryLabel };
        Grid.SetColumn(primary, 1);
        // The primary command path is fixed, so both row kinds bind OpenCommand here; only the
        // secondary command path varies.
        primary.Bind(Button.CommandProperty, new Binding("OpenCommand"));
        grid.Children.Add(primary);

        var secondary = new Button { Content = secondaryLabel };
        Grid.SetColumn(secondary, 2);
        secondary.Bind(Button.CommandProperty, new Binding(secondaryCommandPath));
        grid.Children.Add(secondary);

        return grid;
    }
}
