/*
 * Builds in code the visual for one entity row of the picker: a CheckBox whose content is a
 * two-column grid holding a 16-pixel icon slot and a name. The CheckBox's DataContext is rebound
 * to the row item's Source, so its own bindings read from that object. Its enabled state follows
 * the enclosing ContentPresenter's item instead.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    private static Control BuildEntityRow()
    {
        var checkBox = new CheckBox();
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsChecked") { Mode = BindingMode.TwoWay });
        // With no path, Tag receives the DataContext object itself, and only once.
        checkBox.Bind(Control.TagProperty, new Binding { Mode = BindingMode.OneTime });
        checkBox.Bind(StyledElement.DataContextProperty, new Binding("Source") { Mode = BindingMode.OneTime });
        // The RelativeSource lookup makes enabling read the ContentPresenter's DataContext rather
        // than the rebound Source.
        checkBox.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEnabled")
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

        var icon = new PhosphorIcon();
        grid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Bind(PhosphorIcon.IconProperty, new Binding("Icon"));
        icon.Bind(PhosphorIcon.WeightProperty, new Binding("IconWeight"));
        icon.Classes.Add("entity-icon");
        // The authored-icon class is applied only while AuthoredIcon is a non-empty string.
        icon.BindClass("authored-icon", new Binding("AuthoredIcon") { Converter = StringConverters.IsNotNullOrEmpty }, null);
        icon.Width = 16;
        icon.Height = 16;
        icon.Margin = new Thickness(0, 0, 6, 0);
        // The icon and the Image share column 0. IsNull here and IsNotNull below mean exactly one
        // of them shows, and it is the Image when IconAsset is set.
        icon.Bind(Visual.IsVisibleProperty, new Binding("IconAsset") { Converter = ObjectConverters.IsNull });

        var image = new Image();
        grid.Children.Add(image);
        Grid.SetColumn(image, 0);
        image.Width = 16;
        image.Height = 16;
        image.Stretch = Stretch.Uniform;
        image.Margin = new Thickness(0, 0, 6, 0);
        image.Bind(Visual.IsVisibleProperty, new Binding("IconAsset") { Converter = ObjectConverters.IsNotNull });
        // The "16" parameter matches the 16-pixel Image size.
        image.Bind(Image.SourceProperty, new Binding("IconAsset")
        {
            Converter = ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = "16"
        });

        var text = new TextBlock();
        grid.Children.Add(text);
        Grid.SetColumn(text, 1);
        text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        text.VerticalAlignment = VerticalAlignment.Center;
        // The star-sized column plus ellipsis trimming keeps long names from widening the row.
        text.TextTrimming = TextTrimming.CharacterEllipsis;

        return checkBox;
    }
}
