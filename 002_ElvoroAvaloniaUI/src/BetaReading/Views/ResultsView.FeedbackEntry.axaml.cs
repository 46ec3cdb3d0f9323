/*
 * Builds, in code instead of XAML, the item templates that ResultsView uses for feedback entries,
 * a timeline header, an event label and a retention section. Each builder returns a new, detached
 * control tree whose bindings name only a path and no source, so every value comes from whatever
 * DataContext the host assigns at runtime. The XAML-style comments above each element record the
 * markup each piece of code stands in for.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
        // <Grid ColumnDefinitions="Auto,*" ColumnSpacing="6" Margin="0,3,0,3">
        private static Control BuildFeedbackEntry()
        {
            // The Auto column is only as wide as the 8-pixel marker, and the star column takes the
            // rest, so the snippet below gets a bounded width to wrap within.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 3, 0, 3)
            };

            // <Ellipse Grid.Column="0" Width="8" Height="8" VerticalAlignment="Top" Margin="0,5,0,0">
            var marker = new Ellipse
            {
                Width = 8,
                Height = 8,
                Margin = new Thickness(0, 5, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(marker, 0);
            // The dot's colour comes from the item's DispositionBrush, so each entry's marker can
            // differ without any code here.
            marker.Bind(Shape.FillProperty, new Binding("DispositionBrush"));
            grid.Children.Add(marker);

            // <StackPanel Grid.Column="1" Spacing="1">
            var details = new StackPanel { Spacing = 1 };
            Grid.SetColumn(details, 1);
            grid.Children.Add(details);

            // <StackPanel Orientation="Horizontal" Spacing="6">
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            details.Children.Add(header);

            var chapter = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12
            };
            chapter.Bind(TextBlock.TextProperty, new Binding("ChapterLabel"));
            header.Children.Add(chapter);

            // The chip gets no binding of its own; it inherits the entry's DataContext like the
            // other children.
            header.Children.Add(new DispositionChipView());

            var snippet = new TextBlock { TextWrapping = TextWrapping.Wrap };
            snippet.Bind(TextBlock.TextProperty, new Binding("Snippet"));
            snippet.Classes.Add("body");
            details.Children.Add(snippet);

            var date = new TextBlock { TextWrapping = TextWrapping.Wrap };
            date.Bind(TextBlock.TextProperty, new Binding("DateLabel"));
            date.Classes.Add("chrome-meta");
            // When HasDate is false the date line is hidden and, inside the StackPanel, takes up
            // no space.
            date.Bind(Visual.IsVisibleProperty, new Binding("HasDate"));
            details.Children.Add(date);

            return grid;
        }

        // <StackPanel Orientation="Horizontal" Spacing="6" ToolTip.Tip="...">
        private static Control BuildTimelineHeader()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            // The tooltip is set on the whole row, so hovering over the icon, label or date shows
            // the same ProvenanceLabel.
            panel.Bind(ToolTip.TipProperty, new Binding("ProvenanceLabel"));

            // <ph:PhosphorIcon Icon="{DynamicResource IconTimeline}" Width="16" Height="16" VerticalAlignment="Center"/>
            var icon = new PhosphorIcon();
            panel.Children.Add(icon);
            // A resource observable, rather than a one-time lookup, lets the icon change when the
            // IconTimeline resource is replaced, for example on a theme switch.
            icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconTimeline"));
            icon.Width = 16;
            icon.Height = 16;
            icon.VerticalAlignment = VerticalAlignment.Center;

            var eventLabel = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            eventLabel.Bind(TextBlock.TextProperty, new Binding("EventLabel"));
            panel.Children.Add(eventLabel);

            var date = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            date.Bind(TextBlock.TextProperty, new Binding("DateLabel"));
            date.Classes.Add("chrome-meta");
            panel.Children.Add(date);

            return panel;
        }

        /// <summary>
        /// A single bound TextBlock whose tooltip, EventTooltip, sits on the text itself rather
        /// than on a surrounding panel.
        /// </summary>
        private static Control BuildEventLabel()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("EventLabel"));
            text.Bind(ToolTip.TipProperty, new Binding("EventTooltip"));
            text.VerticalAlignment = VerticalAlignment.Center;
            return text;
        }

        private static Control BuildRetentionSection()
        {
            // Each call creates a new instance, so no section is shared between callers.
            return new BetaRetentionSection();
        }
    }
}
