/*
 * Builds tooltip-style card controls that describe prose washes. Build stacks one row per wash,
 * showing the title and the detail when present, separates rows with thin rules, and wraps
 * everything in a bordered card through WrapCard. The text blocks, rules and card take their
 * brushes from theme resources by key, passing the fixed brushes declared here as fallbacks. The
 * text-block helpers and WrapCard are public, so other callers can compose cards in the same
 * style.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.Text.Rendering;

public static class ProseWashGhost
{
    public const int ShowDelayMs = 400;

    /// <summary>
    /// Shared fallback brushes, passed to ResolveBrush alongside each theme key.
    /// </summary>
    private static readonly IBrush FallbackRule =
        new SolidColorBrush(Color.FromRgb(0x55, 0x4B, 0x42));
    private static readonly IBrush FallbackCardBackground =
        new SolidColorBrush(Color.FromRgb(0x2B, 0x25, 0x20));
    private static readonly IBrush FallbackPrimaryText =
        new SolidColorBrush(Color.FromRgb(0xE8, 0xE0, 0xD4));
    private static readonly IBrush FallbackSecondaryText =
        new SolidColorBrush(Color.FromRgb(0xB0, 0xA6, 0x98));

    /// <summary>
    /// Style classes are attached to the controls, but font size and foreground are also set
    /// locally on each block.
    /// </summary>
    private const string CardClass = "group-box";
    private const string NoteClass = "body-primary";
    private const string AttributionClass = "chrome-meta";

    public static Control Build(IReadOnlyList<ProseWashSpan> washes)
    {
        var stack = new StackPanel { Spacing = 8 };
        // A rule goes before every row except the first, so three washes give three rows and two
        // rules.
        for (var index = 0; index < washes.Count; index++)
        {
            if (index > 0)
            {
                stack.Children.Add(RowRule());
            }
            var wash = washes[index];
            var rowPanel = new StackPanel { Spacing = 2 };
            rowPanel.Children.Add(PrimaryTextBlock(wash.Title));
            // The detail line is added only when its text is non-empty.
            if (wash.HasDetail)
            {
                rowPanel.Children.Add(AttributionTextBlock(wash.Detail));
            }
            stack.Children.Add(rowPanel);
        }
        return WrapCard(stack);
    }

    /// <summary>
    /// Title text: size 12, primary theme brush, and wrapping so long titles stay within the card's
    /// width limit.
    /// </summary>
    public static TextBlock PrimaryTextBlock(string text)
    {
        var block = new TextBlock
        {
            Text = text,
        };
        block.Classes.Add(NoteClass);
        block.FontSize = 12;
        block.Foreground = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
            "TextFillColorPrimaryBrush", FallbackPrimaryText);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Secondary text: size 11 and wrapping, like the title but with the secondary chrome brush.
    /// </summary>
    public static TextBlock AttributionTextBlock(string text)
    {
        var block = new TextBlock
        {
            Text = text,
        };
        block.Classes.Add(AttributionClass);
        block.FontSize = 11;
        block.Foreground = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
            "ChromeTextSecondaryBrush", FallbackSecondaryText);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Smallest label, at size 9; unlike the other two helpers, it sets no wrapping.
    /// </summary>
    public static TextBlock MicroLabelTextBlock(string text)
    {
        var block = new TextBlock
        {
            Text = text,
        };
        block.Classes.Add("micro-label");
        block.FontSize = 9;
        block.Foreground = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
            "TextFillColorSecondaryBrush", FallbackSecondaryText);
        return block;
    }

    /// <summary>
    /// The 280 maximum width is what makes the wrapping text blocks inside break lines. Padding is
    /// 10 horizontally and 8 vertically.
    /// </summary>
    public static Control WrapCard(Control content)
    {
        var border = new Border
        {
            MaxWidth = 280,
            Background = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
                "LayerFillColorAltBrush", FallbackCardBackground),
            BorderBrush = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
                "ControlStrokeColorDefaultBrush", FallbackRule),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
            Child = content,
        };
        border.Classes.Add(CardClass);
        return border;
    }

    /// <summary>
    /// A one-pixel line stretched across the row, with one pixel of margin above and below, using
    /// the same stroke brush as the card border.
    /// </summary>
    private static Control RowRule()
    {
        var rule = new Border
        {
            Height = 1,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Elvoro.AvaloniaUI.Themes.ThemeResources.ResolveBrush(
                "ControlStrokeColorDefaultBrush", FallbackRule),
            Margin = new Thickness(0, 1),
        };
        return rule;
    }
}
