using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// The styles the code-built Beta Reading surfaces (results and review) share: rows that act as links, and
/// the two-part mode switch in a header.
/// </summary>
internal static class BetaSharedStyles
{
    public static Styles Create() =>
    [
        // A navigation row reads as text, not as a button: no chrome, left aligned.
        new Style(x => x.OfType<Button>().Class("nav-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            },
        },
        new Style(x => x.OfType<ToggleButton>().Class("mode-switch"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 72d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        },
    ];
}
