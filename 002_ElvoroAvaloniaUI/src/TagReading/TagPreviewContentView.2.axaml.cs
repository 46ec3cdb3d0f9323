/*
 * Hosts the tag preview control and supplies a static factory for a section heading: a bold,
 * wrapping title over a faint rule, framed by a vertical accent stripe on its left. The factory
 * returns a detached control tree. Its data bindings and theme brushes resolve only after the tree
 * is placed where it can inherit a DataContext and look up resources.
 */
using Elvoro.Viewer.Contracts;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using SkiaSharp;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.Core;
using Elvoro.Viewer;
namespace Elvoro.AvaloniaUI.TagReading
{
    public partial class TagPreviewContentView : UserControl
    {
        public TagPreviewContentView()
        {
            // Loads the XAML markup paired with this partial class, so it must run before any
            // element declared there is used.
            this.InitializeComponent();
        }

        /// <summary>
        /// Builds the section without a DataContext, so it binds to whatever DataContext it
        /// inherits, which must expose Text, FontSize and BlockMargin (an ArticleSectionHeadingBlockVm).
        /// </summary>
        internal static Control BuildAccentBorder()
        {
            var heading = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            };
            heading.Bind(TextBlock.TextProperty, new Binding("Text"));
            heading.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            // Bound to a resource observable rather than set once, so the text colour follows
            // theme switches.
            heading.Bind(TextBlock.ForegroundProperty, heading.GetResourceObservable("TextFillColorPrimaryBrush"));

            // A 1-pixel height at 35% opacity makes a thin, faded rule under the title.
            var divider = new Border
            {
                Height = 1,
                Opacity = 0.35
            };
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("ControlStrokeColorDefaultBrush"));

            var content = new StackPanel { Spacing = 3 };
            content.Children.Add(heading);
            content.Children.Add(divider);

            // Only the left edge has thickness, so the border draws a 2-pixel stripe with the
            // content 10 pixels to its right.
            var border = new Border
            {
                Padding = new Thickness(10, 0, 0, 0),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Child = content
            };
            // Each block's view model sets the outer spacing, not this factory.
            border.Bind(Layoutable.MarginProperty, new Binding("BlockMargin"));
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AccentFillColorDefaultBrush"));
            return border;
        }
    }
}
