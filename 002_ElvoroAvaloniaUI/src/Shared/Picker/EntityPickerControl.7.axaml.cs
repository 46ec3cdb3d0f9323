/*
 * Builds the visual tree for one row of an entity picker: a check box whose content is a
 * two-column grid holding either an icon or an image, followed by a display name. The row's data
 * context is swapped to the item's Source, so the icon, image and text bindings read from that
 * object. The enabled state is taken from the enclosing ContentPresenter's data context instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    private partial class TemplateBuilders
    {
        /// <summary>
        /// Takes an IServiceProvider to fit the template-builder signature, but never uses it; each
        /// call returns a new CheckBox as the row root.
        /// </summary>
        public static object BuildEntityRow(IServiceProvider serviceProvider)
        {
            var checkBox = new CheckBox();
            checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding { Path = "IsChecked", Mode = BindingMode.TwoWay });
            checkBox.Bind(Control.TagProperty, new CompiledBinding { Mode = BindingMode.OneTime });
            // Replaces the check box's data context with the item's Source, so the Icon, Weight,
            // AuthoredIconId, Image and DisplayName bindings below resolve against Source.
            checkBox.Bind(StyledElement.DataContextProperty, new ReflectionBinding { Path = "Source", Mode = BindingMode.OneTime });
            // Walks up to the nearest ContentPresenter and reads its DataContext.IsEnabled, so the
            // item held by the presenter controls whether the row is enabled, not the rebound
            // Source.
            checkBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding
            {
                Path = "DataContext.IsEnabled",
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ContentPresenter) }
            });
            checkBox.Classes.Add("entity-row");
            checkBox.Classes.Add("compact-control");
            checkBox.Margin = new Thickness(0, 1, 0, 1);

            var grid = new Grid();
            checkBox.Content = grid;
            // The first column is Auto so it sizes to the 16-unit glyph plus its margin, and the
            // second is Star so the name fills the remaining width.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            };

            var icon = new PhosphorIcon();
            grid.Children.Add(icon);
            Grid.SetColumn(icon, 0);
            icon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding { Path = "Icon" });
            icon.Bind(PhosphorIcon.WeightProperty, new ReflectionBinding { Path = "Weight" });
            icon.Classes.Add("entity-icon");
            icon.BindClass("authored-icon", new ReflectionBinding { Path = "AuthoredIconId", Converter = StringConverters.IsNotNullOrEmpty }, null);
            icon.Width = 16;
            icon.Height = 16;
            icon.Margin = new Thickness(0, 0, 6, 0);
            // Shown only when Image is null; the image below uses the opposite test, so exactly
            // one of the two fills column 0.
            icon.Bind(Visual.IsVisibleProperty, new ReflectionBinding { Path = "Image", Converter = ObjectConverters.IsNull });

            var image = new Image();
            grid.Children.Add(image);
            Grid.SetColumn(image, 0);
            image.Width = 16;
            image.Height = 16;
            image.Stretch = Stretch.Uniform;
            image.Margin = new Thickness(0, 0, 6, 0);
            image.Bind(Visual.IsVisibleProperty, new ReflectionBinding { Path = "Image", Converter = ObjectConverters.IsNotNull });
            image.Bind(Image.SourceProperty, new ReflectionBinding
            {
                Path = "Image",
                Converter = ImageAssetToImageSourceConverter.Instance,
                ConverterParameter = "16"
            });

            var textBlock = new TextBlock();
            grid.Children.Add(textBlock);
            Grid.SetColumn(textBlock, 1);
            textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding { Path = "DisplayName" });
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            // Long names are cut with an ellipsis rather than widening the star column.
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;

            return checkBox;
        }
    }
}
