/*
 * Builds the entity picker's visual trees in code rather than markup. BuildSection makes an
 * expanded Expander whose header shows an optional icon and the TypeName, and whose body lists
 * Items. Each item in that list is rendered by BuildEntityRow as a checkbox holding an icon or
 * image next to a display name. Most bindings are ReflectionBindings, so they find properties by
 * name at run time and depend on the data objects having properties with those names.
 */
using System;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Shared.Picker
{
  public partial class EntityPickerControl : UserControl
  {
    private partial class TemplateBuilders
    {
      /// <summary>
      /// Returns a CheckBox whose content is a two-column grid. The first column is auto-sized and
      /// holds the icon or image; the second is star-sized and holds the name.
      /// </summary>
      public static object BuildEntityRow(IServiceProvider serviceProvider)
      {
        var checkBox = new CheckBox();
        // TwoWay, so ticking the box writes IsChecked back to the bound object.
        checkBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("IsChecked") { Mode = BindingMode.TwoWay });
        // A binding with no path yields the data context object itself, read once into Tag.
        checkBox.Bind(Control.TagProperty, new CompiledBinding { Mode = BindingMode.OneTime });
        // DataContext is replaced by the item's Source property, so the checkbox's other bindings
        // and its children's bindings resolve against that object.
        checkBox.Bind(StyledElement.DataContextProperty, new ReflectionBinding("Source") { Mode = BindingMode.OneTime });
        // IsEnabled is read from the nearest ContentPresenter ancestor's DataContext instead of
        // the checkbox's own, which is now Source.
        checkBox.Bind(InputElement.IsEnabledProperty, new ReflectionBinding("DataContext.IsEnabled")
        {
          RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ContentPresenter) }
        });
        checkBox.Classes.Add("entity-row");
        checkBox.Classes.Add("compact-control");
        checkBox.Margin = new Thickness(0.0, 1.0, 0.0, 1.0);

        var grid = new Grid();
        grid.ColumnDefinitions = new ColumnDefinitions
        {
          new ColumnDefinition(0.0, GridUnitType.Auto),
          new ColumnDefinition(1.0, GridUnitType.Star)
        };
        checkBox.Content = grid;

        var phosphorIcon = new PhosphorIcon();
        // The icon and the image share column 0. Their visibility bindings on ImageAsset are
        // opposites, so a null ImageAsset shows the icon and any other value shows the image.
        grid.Children.Add(phosphorIcon);
        Grid.SetColumn(phosphorIcon, 0);
        phosphorIcon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
        phosphorIcon.Bind(PhosphorIcon.WeightProperty, new ReflectionBinding("IconWeight"));
        phosphorIcon.Classes.Add("entity-icon");
        // The authored-icon class is set only while IconColorHex is a non-empty string.
        phosphorIcon.BindClass("authored-icon", new ReflectionBinding("IconColorHex") { Converter = StringConverters.IsNotNullOrEmpty }, null);
        phosphorIcon.Width = 16.0;
        phosphorIcon.Height = 16.0;
        phosphorIcon.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
        phosphorIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ImageAsset") { Converter = ObjectConverters.IsNull });

        var image = new Image();
        grid.Children.Add(image);
        Grid.SetColumn(image, 0);
        image.Width = 16.0;
        image.Height = 16.0;
        image.Stretch = Stretch.Uniform;
        image.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
        image.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ImageAsset") { Converter = ObjectConverters.IsNotNull });
        // The string "16" goes to the converter as its parameter, alongside the 16-pixel box set
        // above.
        image.Bind(Image.SourceProperty, new ReflectionBinding("ImageAsset")
        {
          Converter = ImageAssetToImageSourceConverter.Instance,
          ConverterParameter = "16"
        });

        var textBlock = new TextBlock();
        grid.Children.Add(textBlock);
        Grid.SetColumn(textBlock, 1);
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("DisplayName"));
        textBlock.VerticalAlignment = VerticalAlignment.Center;
        // Long names are cut with an ellipsis inside the star column instead of widening the row.
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;

        return checkBox;
      }

      /// <summary>
      /// Returns an Expander that starts open. Its header binds Icon and TypeName, and its body
      /// binds Items.
      /// </summary>
      public static object BuildSection(IServiceProvider serviceProvider)
      {
        var expander = new Expander();
        expander.Classes.Add("section");
        expander.IsExpanded = true;
        expander.Padding = new Thickness(6.0, 2.0, 6.0, 2.0);
        expander.Margin = new Thickness(0.0, 0.0, 0.0, 2.0);

        var stackPanel = new StackPanel();
        expander.Header = stackPanel;
        stackPanel.Orientation = Orientation.Horizontal;
        stackPanel.Spacing = 6.0;

        var phosphorIcon = new PhosphorIcon();
        stackPanel.Children.Add(phosphorIcon);
        phosphorIcon.Bind(PhosphorIcon.IconProperty, new ReflectionBinding("Icon"));
        phosphorIcon.Bind(PhosphorIcon.WeightProperty, new ReflectionBinding("IconWeight"));
        phosphorIcon.BindClass("authored-icon", new ReflectionBinding("IconColorHex") { Converter = StringConverters.IsNotNullOrEmpty }, null);
        phosphorIcon.Width = 14.0;
        phosphorIcon.Height = 14.0;
        // The header icon is hidden when Icon is null or empty, leaving only the type name.
        phosphorIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Icon") { Converter = StringConverters.IsNotNullOrEmpty });

        var textBlock = new TextBlock();
        stackPanel.Children.Add(textBlock);
        textBlock.Bind(TextBlock.TextProperty, new ReflectionBinding("TypeName"));

        var itemsControl = new ItemsControl();
        expander.Content = itemsControl;
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("Items"));
        // The template is typed to ICheckablePickerEntity, and each item it matches gets a freshly
        // built row.
        itemsControl.ItemTemplate = new FuncDataTemplate<ICheckablePickerEntity>((_, _) => (Control)BuildEntityRow(serviceProvider));

        return expander;
      }
    }
  }
}
