/*
 * Builds the entity picker's row template entirely in code. Each row is a compact CheckBox whose
 * content is a two-column grid: an icon or an image, then a trimmed name. The checkbox switches
 * its DataContext to the item's Source, so the nested bindings read from that object. Its enabled
 * state comes from the hosting ContentPresenter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    private static CheckBox BuildEntityRowTemplate()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked") { Mode = BindingMode.TwoWay });
        // An empty path binds the whole data context object into Tag, read once.
        checkBox.Bind(Control.TagProperty, new ReflectionBinding { Mode = BindingMode.OneTime });
        // OneTime means the row is pointed at the item's Source when it is created and is not
        // re-evaluated if Source later changes. Child controls inherit this context.
        checkBox.Bind(StyledElement.DataContextProperty, new ReflectionBinding("Source") { Mode = BindingMode.OneTime });
        // Walks up to the nearest ContentPresenter, so enablement comes from the presenter's item
        // rather than from the Source object now in DataContext.
        checkBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("DataContext.IsEnabled")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ContentPresenter)
            }
        });
        checkBox.Classes.Add("entity-row");
        checkBox.Classes.Add("compact-control");
        checkBox.Margin = new Thickness(0, 1, 0, 1);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };
        checkBox.Content = grid;

        // Icon and image share column 0. The opposite ImageAsset null checks make exactly one of
        // them visible at a time.
        var icon = new PhosphorIcon();
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
        icon.Bind(PhosphorIcon.WeightProperty, new ReflectionBinding("IconWeight"));
        icon.Classes.Add("entity-icon");
        // Adds the authored-icon class only while AuthoredIcon is a non-empty string.
        icon.BindClass("authored-icon", new ReflectionBinding("AuthoredIcon")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        }, null);
        icon.Width = 16;
        icon.Height = 16;
        icon.Margin = new Thickness(0, 0, 6, 0);
        icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ImageAsset")
        {
            Converter = ObjectConverters.IsNull
        });

        var image = new Image();
        grid.Children.Add(image);
        Grid.SetColumn(image, 0);
        image.Width = 16;
        image.Height = 16;
        image.Stretch = Stretch.Uniform;
        image.Margin = new Thickness(0, 0, 6, 0);
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ImageAsset")
        {
            Converter = ObjectConverters.IsNotNull
        });
        image.Bind(Image.SourceProperty, new ReflectionBinding("ImageAsset")
        {
            Converter = ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = "16"
        });

        var text = new TextBlock();
        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        text.VerticalAlignment = VerticalAlignment.Center;
        // The star column plus ellipsis keeps long names from widening the row.
        text.TextTrimming = TextTrimming.CharacterEllipsis;

        return checkBox;
    }
}
