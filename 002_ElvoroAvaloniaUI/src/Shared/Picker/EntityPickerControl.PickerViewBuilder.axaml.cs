/*
 * Builds, in code rather than markup, the view for one picker group: an expander whose header
 * shows an optional check box, an optional icon with a partial-selection dot, and a type name, and
 * whose body lists the group's children. Every binding is a ReflectionBinding, so property names
 * are resolved against whatever DataContext the expander receives at runtime. Child items that are
 * PickerGroup instances are rendered by calling the same builder again, so nesting can go to any
 * depth. Checkable entities are rendered by TemplateBuilders.BuildEntityRow, and the same
 * serviceProvider is passed down to every level.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker
{
    public partial class EntityPickerControl : Avalonia.Controls.UserControl
    {
        private partial class PickerViewBuilder
        {
            /// <summary>
            /// Each call creates a new control tree and returns the Expander typed as object, which
            /// the data templates below cast back to Control.
            /// </summary>
            public static object BuildPickerView(IServiceProvider serviceProvider)
            {
                var expander = new Expander
                {
                    IsExpanded = true,
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 0, 0, 2)
                };
                expander.Classes.Add("section");

                // The column widths match the header parts: Auto fits the check box, the fixed 14
                // px matches the 14 x 14 icon panel, and Star gives the type name the rest of the
                // width so it can trim with an ellipsis.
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

                var headerCheckBox = new CheckBox
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0)
                };
                Grid.SetColumn(headerCheckBox, 0);
                // TwoWay means ticking the header check box writes back to HeaderEntity.IsChecked,
                // not just reads from it.
                headerCheckBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("HeaderEntity.IsChecked") { Mode = BindingMode.TwoWay });
                headerCheckBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("HeaderEntity.IsEnabled"));
                // When the group has no HeaderEntity the check box is hidden, so the header shows
                // no check box for it.
                headerCheckBox.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity") { Converter = ObjectConverters.IsNotNull });
                header.Children.Add(headerCheckBox);

                var iconPanel = new Panel
                {
                    Width = 14,
                    Height = 14,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(iconPanel, 1);
                // Hiding this panel when Icon is null or empty also hides the indeterminate dot,
                // because the dot is a child of this panel.
                iconPanel.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Icon") { Converter = StringConverters.IsNotNullOrEmpty });
                header.Children.Add(iconPanel);

                var icon = new PhosphorIcon
                {
                    Width = 14,
                    Height = 14
                };
                icon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
                icon.Classes.Add("entity-icon");
                iconPanel.Children.Add(icon);

                // A Panel stacks its children, so this 6 px dot sits over the bottom-right corner
                // of the icon.
                var indeterminateDot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                // The brush comes from a resource observable, so the fill updates if that resource
                // changes, for example on a theme switch.
                indeterminateDot.Bind(Shape.FillProperty, indeterminateDot.GetResourceObservable("AccentFillColorDefaultBrush"));
                indeterminateDot.Bind(Visual.IsVisibleProperty, new ReflectionBinding("HeaderEntity.IsIndeterminate"));
                ToolTip.SetTip(indeterminateDot, "Some items inside are selected");
                iconPanel.Children.Add(indeterminateDot);

                var typeNameText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(typeNameText, 2);
                typeNameText.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));
                header.Children.Add(typeNameText);

                var children = new ItemsControl();
                children.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Children"));
                children.Classes.Add("hierarchy-children");
                // Templates are matched in the order they are added, so a PickerGroup is tested
                // before the generic entity-row template.
                children.DataTemplates.Add(new FuncDataTemplate<PickerGroup>((_, _) => (Control)BuildPickerView(serviceProvider)));
                children.DataTemplates.Add(new FuncDataTemplate<ICheckablePickerEntity>((_, _) => (Control)TemplateBuilders.BuildEntityRow(serviceProvider)));
                expander.Content = children;

                return expander;
            }
        }
    }
}
