/*
 * Builds the item templates for the settings window in code: search-result buttons, removable word
 * rows, theme name labels, shortcut rows and the panel that holds settings items. Each control
 * binds by property name to its DataContext, so it shows values only once an item becomes its data
 * context. Spacing and body font size come from resources found through the window. When a
 * resource is missing or is not a double, the control keeps its default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Settings;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds one search result as a button whose three lines bind to the item's Label, Destination
    /// and Description; clicks all go to OnSettingsSearchResultClicked.
    /// </summary>
    private Control CreateSettingsSearchResultItem()
    {
        var button = new Button();
        button.Classes.Add("settings-search-result");
        button.Click += OnSettingsSearchResultClicked;

        var content = new StackPanel { Spacing = 2 };
        button.Content = content;

        var title = new TextBlock();
        content.Children.Add(title);
        title.Bind(TextBlock.TextProperty, new Binding(nameof(SettingsSearchResult.Label)));

        var breadcrumb = new TextBlock();
        content.Children.Add(breadcrumb);
        breadcrumb.Bind(TextBlock.TextProperty, new Binding(nameof(SettingsSearchResult.Destination)));
        ApplyBodyFontSize(breadcrumb);
        breadcrumb.Opacity = 0.7;

        var description = new TextBlock();
        content.Children.Add(description);
        description.Bind(TextBlock.TextProperty, new Binding(nameof(SettingsSearchResult.Description)));
        ApplyBodyFontSize(description);
        description.Opacity = 0.7;
        description.TextWrapping = TextWrapping.Wrap;

        return button;
    }

    /// <summary>
    /// Builds a two-column row for one dictionary word: the word fills the star column and the
    /// Remove button takes the Auto column, sized to its content.
    /// </summary>
    private Control CreateRemovableItemRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 4, 10, 4)
        };

        var label = new TextBlock();
        row.Children.Add(label);
        label.Bind(TextBlock.TextProperty, new Binding(nameof(DictionaryWordRowVm.Word)));
        label.VerticalAlignment = VerticalAlignment.Center;
        ApplyBodyFontSize(label);

        var remove = new Button();
        row.Children.Add(remove);
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("tool");
        remove.Content = "Remove";
        // Bound by a string rather than nameof, so renaming RemoveCommand on the row item is not
        // caught at compile time and the button simply loses its command.
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

        return row;
    }

    /// <summary>
    /// Static because it needs no window resources; it shows only the Name of a theme definition.
    /// </summary>
    private static Control CreateNameItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(nameof(Themes.ThemeDefinition.Name)));
        return text;
    }

    private Panel CreateSettingsItemsPanel()
    {
        var panel = new StackPanel();
        if (this.TryFindResource("SettingsContentSpacing", out var spacing) && spacing is double value)
        {
            // Template priority lets a local value set on the panel later still override this
            // spacing.
            panel.SetValue(StackPanel.SpacingProperty, value, BindingPriority.Template);
        }

        return panel;
    }

    private static Control CreateShortcutRow()
    {
        var row = new KeyGestureRow();
        row.Bind(KeyGestureRow.HeadingProperty, new Binding(nameof(GestureRowItem.Heading)));
        // TwoWay so a gesture edited in the row is written back to the item's Value; the default
        // mode would only flow the item to the row.
        row.Bind(KeyGestureRow.GestureProperty, new Binding(nameof(GestureRowItem.Value)) { Mode = BindingMode.TwoWay });
        // Default binding mode, so the conflict flag flows only from the item to the row.
        row.Bind(KeyGestureRow.HasConflictProperty, new Binding(nameof(GestureRowItem.HasConflict)));
        return row;
    }

    /// <summary>
    /// An int-typed BodyFontSize resource fails the double check, so the block keeps its inherited
    /// size.
    /// </summary>
    private void ApplyBodyFontSize(TextBlock block)
    {
        if (this.TryFindResource("BodyFontSize", out var size) && size is double fontSize)
        {
            block.FontSize = fontSize;
        }
    }
}
