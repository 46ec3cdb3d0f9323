/*
 * Builds parts of the tag preview's visual tree in code: a block with formatted text over a
 * wrapping row of image tiles, a thin separator, an italic meta line, a grouped list of blocks,
 * and stack panels used as item panels. Build_8 makes each image tile through Build_9, and
 * Build_13 gets its items panel from Build_14. Every builder returns its root control as object,
 * so callers must cast it. Most values are bindings by path against whatever DataContext the
 * control inherits. Brushes and the wrap panel are looked up by resource key through observables,
 * so they resolve once the control sits where those keys are reachable.
 */
namespace Elvoro.AvaloniaUI.TagReading;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Text.Rendering;

public partial class TagPreviewContentView : UserControl
{
    private partial class XamlClosure_72
    {
        public static object Build_8(IServiceProvider serviceProvider)
        {
            var root = new StackPanel();
            root.Bind(Layoutable.MarginProperty, new Binding("BlockMargin"));
            root.Spacing = 8d;

            var formattedTextView = new FormattedTextView();
            root.Children.Add(formattedTextView);
            // Text, Runs and Annotations all come from the same block object; IsVisible follows
            // HasText, so an image-only block shows no empty text area.
            formattedTextView.Bind(FormattedTextView.TextProperty, new Binding("Text"));
            formattedTextView.Bind(FormattedTextView.RunsProperty, new Binding("Runs"));
            // Set directly rather than bound, so this stays the same for every block whatever the
            // data holds.
            formattedTextView.OwnsScroll = false;
            formattedTextView.Bind(FormattedTextView.AnnotationsProperty, new Binding("Annotations"));
            formattedTextView.Bind(Visual.IsVisibleProperty, new Binding("HasText"));

            var itemsControl = new ItemsControl();
            root.Children.Add(itemsControl);
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Images"));
            // Until the HorizontalWrapItemsPanel resource is found, the ItemsControl keeps its
            // default panel.
            itemsControl.Bind(ItemsControl.ItemsPanelProperty, itemsControl.GetResourceObservable("HorizontalWrapItemsPanel"));
            // The template ignores its arguments and builds a fresh tile for each image; that
            // tile's DataContext is the image item, which the "." bindings in Build_9 rely on.
            itemsControl.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_9(serviceProvider));

            return root;
        }

        public static object Build_9(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Margin = new Thickness(0d, 0d, 8d, 8d);
            border.Padding = new Thickness(6d, 6d, 6d, 6d);
            border.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ControlFillColorSecondaryBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("ControlStrokeColorDefaultBrush"));
            border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);

            var image = new Image();
            border.Child = image;
            // With Stretch.Uniform the image fits a box 160 high and at most 280 wide; an 800x400
            // asset scales by min(280/800, 160/400) = 0.35 to 280x140.
            image.Height = 160d;
            image.MaxWidth = 280d;
            image.Stretch = Stretch.Uniform;
            // With no path, the binding passes the item itself to the converter, and the parameter
            // "280" matches MaxWidth.
            image.Bind(Image.SourceProperty, new Binding
            {
                Converter = ImageAssetToImageSourceConverter.Instance,
                ConverterParameter = "280"
            });
            ToolTip.SetTip(image, "Double-click to view large");
            ImagePopout.SetEnabled(image, true);
            // The popout receives the raw item, not the converted image source.
            image.Bind(ImagePopout.SourceAssetProperty, new Binding("."));

            return border;
        }

        /// <summary>
        /// A 1-unit-tall border filled with the stroke brush draws a horizontal rule with 6 units
        /// of space above and below.
        /// </summary>
        public static object Build_10(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Height = 1d;
            border.Margin = new Thickness(0d, 6d, 0d, 6d);
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ControlStrokeColorDefaultBrush"));
            return border;
        }

        public static object Build_11(IServiceProvider serviceProvider)
        {
            // The meta class lets styles target this line, and italic sets it apart from body
            // text.
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.Classes.Add("meta");
            textBlock.FontStyle = FontStyle.Italic;
            return textBlock;
        }

        public static object Build_12(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel();
            // Template priority lets a local value on the panel override this spacing.
            stackPanel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
            return stackPanel;
        }

        public static object Build_13(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Classes.Add("group-box");
            border.Padding = new Thickness(14d, 12d, 14d, 12d);

            var itemsControl = new ItemsControl();
            border.Child = itemsControl;
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding("Blocks"));
            // A FuncTemplate creates a new panel for each ItemsControl that uses it, so no panel
            // instance is shared between controls.
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_14(serviceProvider));

            return border;
        }

        public static object Build_14(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel();
            stackPanel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            return stackPanel;
        }

        /// <summary>
        /// Builds the same image tile as Build_9, with identical sizing, converter parameter,
        /// tooltip and popout binding.
        /// </summary>
        public static object Build_15(IServiceProvider serviceProvider)
        {
            var border = new Border();
            border.Margin = new Thickness(0d, 0d, 8d, 8d);
            border.Padding = new Thickness(6d, 6d, 6d, 6d);
            border.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
            border.Bind(Border.BackgroundProperty, border.GetResourceObservable("ControlFillColorSecondaryBrush"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("ControlStrokeColorDefaultBrush"));
            border.BorderThickness = new Thickness(1d, 1d, 1d, 1d);

            var image = new Image();
            border.Child = image;
            image.Height = 160d;
            image.MaxWidth = 280d;
            image.Stretch = Stretch.Uniform;
            image.Bind(Image.SourceProperty, new Binding
            {
                Converter = ImageAssetToImageSourceConverter.Instance,
                ConverterParameter = "280"
            });
            ToolTip.SetTip(image, "Double-click to view large");
            ImagePopout.SetEnabled(image, true);
            image.Bind(ImagePopout.SourceAssetProperty, new Binding("."));

            return border;
        }
    }
}
