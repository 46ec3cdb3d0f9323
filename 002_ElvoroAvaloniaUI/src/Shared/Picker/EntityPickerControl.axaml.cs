/*
 * Builds one clickable picker row in code for an entity: a 16-pixel icon or image, then the name.
 * The button's DataContext is re-pointed at the row item's Source, so the child bindings read
 * Icon, ImageAsset and DisplayName from Source.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Presenters;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
	private static partial class EntityRowTemplates
	{
		// Row template for a single entity: icon or image, followed by the entity name
		public static Button BuildEntityRow(EntityPickerControl owner)
		{
			var button = new Button();
			// Clicks and context-menu requests go to handlers on the owning picker control.
			button.Click += owner.OnEntityClick;
			button.ContextRequested += owner.OnEntityRowContextRequested;

			// A binding with no path takes the row item itself, so Tag holds the item as it was
			// when the row was built.
			button.Bind(Control.TagProperty, new Binding { Mode = BindingMode.OneTime });
			// Replacing DataContext with the item's Source makes every binding below resolve
			// against Source, not the row item.
			button.Bind(StyledElement.DataContextProperty, new Binding("Source") { Mode = BindingMode.OneTime });
			// IsEnabled instead comes from the nearest ContentPresenter ancestor's DataContext,
			// which is still the row item.
			button.Bind(InputElement.IsEnabledProperty, new Binding("DataContext.IsEnabled")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
				{
					AncestorType = typeof(ContentPresenter)
				}
			});

			button.Classes.Add("entity-row");
			button.Classes.Add("compact-control");
			button.HorizontalAlignment = HorizontalAlignment.Stretch;
			button.HorizontalContentAlignment = HorizontalAlignment.Left;
			button.Margin = new Thickness(0, 1, 0, 1);

			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*")
			};
			button.Content = grid;

			var icon = new PhosphorIcon();
			Grid.SetColumn(icon, 0);
			icon.Bind(PhosphorIcon.IconProperty, new Binding("Icon"));
			icon.Bind(PhosphorIcon.WeightProperty, new Binding("IconWeight"));
			icon.Classes.Add("entity-icon");
			icon.BindClass("authored-icon", new Binding("AuthoredIcon") { Converter = StringConverters.IsNotNullOrEmpty }, null);
			icon.Width = 16;
			icon.Height = 16;
			icon.Margin = new Thickness(0, 0, 6, 0);
			// Icon and image share column 0. Only one shows: the icon when ImageAsset is null, the
			// image otherwise.
			icon.Bind(Visual.IsVisibleProperty, new Binding("ImageAsset") { Converter = ObjectConverters.IsNull });
			grid.Children.Add(icon);

			var image = new Image();
			Grid.SetColumn(image, 0);
			image.Width = 16;
			image.Height = 16;
			image.Stretch = Stretch.Uniform;
			image.Margin = new Thickness(0, 0, 6, 0);
			image.Bind(Visual.IsVisibleProperty, new Binding("ImageAsset") { Converter = ObjectConverters.IsNotNull });
			image.Bind(Image.SourceProperty, new Binding("ImageAsset")
			{
				Converter = ImageAssetToImageSourceConverter.Instance,
				ConverterParameter = "16"
			});
			grid.Children.Add(image);

			var nameText = new TextBlock();
			Grid.SetColumn(nameText, 1);
			nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
			nameText.VerticalAlignment = VerticalAlignment.Center;
			// The name sits in the star column, so long names are trimmed with an ellipsis.
			nameText.TextTrimming = TextTrimming.CharacterEllipsis;
			grid.Children.Add(nameText);

			return button;
		}
	}
}
