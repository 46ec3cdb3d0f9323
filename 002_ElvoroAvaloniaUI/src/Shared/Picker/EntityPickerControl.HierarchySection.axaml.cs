/*
 * Builds a collapsible tree section from code, with every binding resolved by reflection against
 * whatever DataContext the section inherits. The header shows a checkbox and a folder icon tied to
 * an optional HeaderEntity, a small dot that marks a partly selected group, and a TypeName label.
 * The body is an ItemsControl that lists Children. If the data object lacks these properties, the
 * bindings yield nothing rather than failing at compile time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// A shared tree picker surface used by dialogs and panels.
/// </summary>
public partial class EntityPickerControl : UserControl
{
    /// <summary>
    /// Static and stateless, so each call returns a fresh, unshared expander that takes its data
    /// only from the DataContext it inherits.
    /// </summary>
    private static Expander BuildHierarchySection()
    {
        var expander = new Expander
        {
            IsExpanded = true,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 0, 2)
        };
        expander.Classes.Add("section");

        // The auto column fits the checkbox, the fixed 14-pixel column matches the icon panel, and
        // the star column takes the remaining width so the label can trim.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(14, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 6
        };
        header.Classes.Add("hierarchy-header");
        expander.Header = header;

        var checkBox = new CheckBox();
        Grid.SetColumn(checkBox, 0);
        // TwoWay pushes user clicks back to HeaderEntity.IsChecked as well as reflecting changes
        // made in the model.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("HeaderEntity.IsChecked") { Mode = BindingMode.TwoWay });
        checkBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HeaderEntity.IsEnabled"));
        // With no HeaderEntity the checkbox is hidden, because its other bindings would have no
        // source.
        checkBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity") { Converter = ObjectConverters.IsNotNull });
        checkBox.VerticalAlignment = VerticalAlignment.Center;
        checkBox.Padding = new Thickness(0);
        header.Children.Add(checkBox);

        var iconPanel = new Panel
        {
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(iconPanel, 1);
        iconPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity") { Converter = ObjectConverters.IsNotNull });
        header.Children.Add(iconPanel);

        var icon = new PhosphorIcon();
        // The resource observable keeps the icon in step with the IconFolder resource it resolves
        // once attached to the visual tree.
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconFolder"));
        icon.Classes.Add("entity-icon");
        icon.Width = 14;
        icon.Height = 14;
        iconPanel.Children.Add(icon);

        var partialDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        partialDot.Bind(Shape.FillProperty, partialDot.GetResourceObservable("AccentFillColorDefaultBrush"));
        // The dot appears only while HeaderEntity.IsIndeterminate is true.
        partialDot.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity.IsIndeterminate"));
        ToolTip.SetTip(partialDot, "Some items inside are selected");
        iconPanel.Children.Add(partialDot);

        var typeName = new TextBlock();
        Grid.SetColumn(typeName, 2);
        typeName.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));
        typeName.VerticalAlignment = VerticalAlignment.Center;
        // Long names are shortened with an ellipsis in their middle segments, and the tooltip
        // keeps the full text.
        typeName.TextTrimming = TextTrimming.PathSegmentEllipsis;
        typeName.Bind(ToolTip.TipProperty, new ReflectionBinding("TypeName"));
        header.Children.Add(typeName);

        var children = new ItemsControl();
        // Each child is shown through whatever data templates the tree supplies for its type.
        children.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Children"));
        children.Classes.Add("hierarchy-children");
        expander.Content = children;

        return expander;
    }
}
