using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Elvoro.AvaloniaUI.Settings;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// One shortcut row: the command's heading, its editable gesture and the conflict flag.
    /// </summary>
    private static readonly FuncDataTemplate<object> KeyGestureRowTemplate = new((_, _) =>
    {
        // Built fresh per item with only string-path bindings, so any item exposing Heading,
        // Value and HasConflict (a GestureRowItem) fits.
        var row = new KeyGestureRow();
        row.Bind(KeyGestureRow.HeadingProperty, new Binding("Heading"));
        // Two-way so an edited gesture is written back to the bound item; heading and conflict
        // flag only flow from the item to the row.
        row.Bind(KeyGestureRow.GestureProperty, new Binding(nameof(GestureRowItem.Value)) { Mode = BindingMode.TwoWay });
        row.Bind(KeyGestureRow.HasConflictProperty, new Binding("HasConflict"));
        return row;
    });

    /// <summary>
    /// One labelled text field: a dimmed label on the left, the editable value on the right.
    /// </summary>
    private static readonly FuncDataTemplate<object> LabelledFieldTemplate = new((_, _) =>
    {
        // Fixed 86-pixel label column keeps every field's edit box starting at the same x; the
        // value column takes the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(86, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            },
            Margin = new Thickness(0, 2, 0, 2),
        };

        var label = new TextBlock
        {
            Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(AxisLayerNameRow.Heading)));
        label.Classes.Add("body");
        grid.Children.Add(label);

        var field = new TextBox();
        Grid.SetColumn(field, 1);
        // Two-way so typing updates the row's Name; the heading and the default name are display-only.
        field.Bind(TextBox.TextProperty, new Binding(nameof(AxisLayerNameRow.Name)) { Mode = BindingMode.TwoWay });
        field.Bind(TextBox.PlaceholderTextProperty, new Binding(nameof(AxisLayerNameRow.DefaultName)));
        grid.Children.Add(field);

        return grid;
    });
}
