/*
 * Builds, in code, the preview tree for a tag: a vertical stack holding the title, the formatted
 * text and a wrapping row of image chips. Each control binds by path to its inherited DataContext,
 * so these methods create only structure and the data object supplies every value. Colors are
 * bound through resource observables, so they follow theme changes. The caption builder is a
 * separate standalone text block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.TagReading;

/// <summary>
/// Tag preview content: the tag title, the wrapped formatted text with its
/// runs and annotations, and the image attachment chips.
/// </summary>
public partial class TagPreviewContentView : UserControl
{
    internal Control BuildPlainContent()
    {
        var panel = new StackPanel { Spacing = 5 };
        panel.Bind(Layoutable.MarginProperty, new Binding("BlockMargin"));

        var title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("AccentFillColorDefaultBrush"));
        panel.Children.Add(title);

        // OwnsScroll is set to false because this view sits inside a stack panel, not in a scroll
        // area of its own.
        var text = new FormattedTextView { OwnsScroll = false };
        text.Bind(FormattedTextView.TextProperty, new Binding("Text"));
        text.Bind(FormattedTextView.RunsProperty, new Binding("Runs"));
        text.Bind(FormattedTextView.AnnotationsProperty, new Binding("Annotations"));
        // Hidden when HasText is false, so a tag with only images shows no empty text block.
        text.Bind(Visual.IsVisibleProperty, new Binding("HasText"));
        panel.Children.Add(text);

        var images = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildImageChip()),
        };
        images.Bind(ItemsControl.ItemsSourceProperty, new Binding("Images"));
        // If the resource is missing or is not a panel template, the default vertical items panel
        // stays.
        if (this.TryFindResource("HorizontalWrapItemsPanel", out var itemsPanel) && itemsPanel is ITemplate<Panel?> template)
            images.ItemsPanel = template;
        panel.Children.Add(images);

        return panel;
    }

    private static Control BuildImageChip()
    {
        var image = new Image
        {
            Height = 160,
            MaxWidth = 280,
            Stretch = Stretch.Uniform,
        };
        // A Binding with no path binds the whole item, the image asset, which the converter turns
        // into an image source; the parameter is the same 280 as MaxWidth.
        image.Bind(Image.SourceProperty, new Binding
        {
            Converter = ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = "280",
        });
        ToolTip.SetTip(image, "Double-click to view large");
        ImagePopout.SetEnabled(image, true);
        // The popout gets the same asset as the displayed image.
        image.Bind(ImagePopout.SourceAssetProperty, new Binding());

        // Right and bottom margins of 8 give even gaps between wrapped chips.
        var chip = new Border
        {
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(6),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = image,
        };
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("ControlFillColorSecondaryBrush"));
        chip.Bind(Border.BorderBrushProperty, chip.GetResourceObservable("ControlStrokeColorDefaultBrush"));
        return chip;
    }

    /// <summary>
    /// This method is static and adds nothing to this view, so the caller must place the text block
    /// where a DataContext provides Text, FontSize and BlockMargin.
    /// </summary>
    internal static Control BuildCaption()
    {
        var caption = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Text"));
        caption.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("TextFillColorSecondaryBrush"));
        caption.Bind(Layoutable.MarginProperty, new Binding("BlockMargin"));
        return caption;
    }
}
