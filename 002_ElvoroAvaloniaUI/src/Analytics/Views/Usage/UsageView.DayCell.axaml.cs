/*
 * Builds one calendar day cell's visual tree in code. Every path binding resolves against the data
 * context the cell inherits, which supplies properties such as IsInMonth, Intensity, DayNumber and
 * the text fields. BuildDayCell stacks several layers in a single Panel: an intensity fill, a
 * today tint, a selection outline, the text column and a full-size button on top.
 * BuildLimitIndicator supplies the two coloured warning rows inside the figures line. Brushes,
 * font sizes and the icon come from resource observables, so they update when the resources they
 * resolve to change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Usage;

public partial class UsageView : UserControl
{
    private static Control BuildDayCell()
    {
        var cell = new Border
        {
            Margin = new Thickness(2),
            MinHeight = 64
        };

        var frame = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            ClipToBounds = true
        };
        // Only the inner frame is hidden when IsInMonth is false, so the outer Border keeps its
        // margin and grid slot and out-of-month days leave an empty gap rather than collapsing the
        // layout.
        frame.Bind(Visual.IsVisibleProperty, new Binding("IsInMonth"));
        frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("ControlStrokeColorDefaultBrush"));
        cell.Child = frame;

        // Panel children overlap, and each later child draws over the earlier ones, so the order
        // in which children are added below sets the stacking.
        var panel = new Panel();
        frame.Child = panel;

        var intensity = new Border();
        intensity.Bind(Border.BackgroundProperty, intensity.GetResourceObservable("AnalyticsSeriesPrimaryBrush"));
        // Intensity goes straight into Opacity, so a value of 0.5 shows the series brush at half
        // strength and 0 leaves the cell clear.
        intensity.Bind(Visual.OpacityProperty, new Binding("Intensity"));
        panel.Children.Add(intensity);

        // The fixed 0.3 opacity lets the accent tint blend with the intensity fill beneath it
        // instead of hiding it.
        var today = new Border
        {
            CornerRadius = new CornerRadius(4),
            Opacity = 0.3
        };
        today.Bind(Visual.IsVisibleProperty, new Binding("IsToday"));
        today.Bind(Border.BackgroundProperty, today.GetResourceObservable("AccentFillColorDefaultBrush"));
        panel.Children.Add(today);

        // With no background set, only the 2-pixel outline of the selection border covers the
        // layers underneath.
        var selection = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2)
        };
        selection.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        selection.Bind(Border.BorderBrushProperty, selection.GetResourceObservable("AccentTextFillColorPrimaryBrush"));
        panel.Children.Add(selection);

        var content = new StackPanel
        {
            Margin = new Thickness(5, 3, 5, 3),
            Spacing = 1
        };
        panel.Children.Add(content);

        var dayText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        dayText.Bind(TextBlock.TextProperty, new Binding("DayNumber"));
        dayText.Bind(TextBlock.FontSizeProperty, dayText.GetResourceObservable("BodyFontSize"));
        content.Children.Add(dayText);

        var usageText = new TextBlock();
        usageText.Bind(TextBlock.TextProperty, new Binding("TimeSpentText"));
        usageText.Bind(Visual.IsVisibleProperty, new Binding("HasTime"));
        // The usage line gets its text styling from the calendar-caption class instead of a local
        // FontSize binding, unlike the words and limit figures.
        usageText.Classes.Add("calendar-caption");
        content.Children.Add(usageText);

        var figures = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        content.Children.Add(figures);

        var amountText = new TextBlock();
        amountText.Bind(TextBlock.TextProperty, new Binding("WordsText"));
        amountText.Bind(Visual.IsVisibleProperty, new Binding("HasWords"));
        amountText.Bind(TextBlock.FontSizeProperty, amountText.GetResourceObservable("CaptionFontSize"));
        amountText.Bind(TextBlock.ForegroundProperty, amountText.GetResourceObservable("AnalyticsSeriesPrimaryBrush"));
        figures.Children.Add(amountText);

        // Both indicators bind the same WarningDeltaText and differ only in colour; ShowWarningGood
        // and ShowWarningBad are exclusive, so only one copy shows.
        figures.Children.Add(BuildLimitIndicator("ShowWarningGood", "SystemFillColorSuccessBrush"));
        figures.Children.Add(BuildLimitIndicator("ShowWarningBad", "SystemFillColorCriticalBrush"));

        var noteText = new TextBlock();
        noteText.Bind(TextBlock.TextProperty, new Binding("PromotionsText"));
        noteText.Bind(Visual.IsVisibleProperty, new Binding("HasPromotions"));
        noteText.Classes.Add("calendar-caption");
        content.Children.Add(noteText);

        // The button is added last, so it sits above every other layer and receives clicks
        // anywhere in the cell. Its transparent background keeps it hit-testable while the content
        // below stays visible.
        var selectButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        selectButton.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        selectButton.Classes.Add("day-cell");
        // Every cell gets the same fixed automation name, with no day number in it.
        AutomationProperties.SetName(selectButton, "Select day");
        panel.Children.Add(selectButton);

        return cell;
    }

    /// <summary>
    /// visibilityPath is the data-context property that shows or hides this row. brushKey is looked
    /// up separately for the text and the icon, so both take the same colour.
    /// </summary>
    private static Control BuildLimitIndicator(string visibilityPath, string brushKey)
    {
        var indicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        indicator.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var limitText = new TextBlock();
        limitText.Bind(TextBlock.TextProperty, new Binding("WarningDeltaText"));
        limitText.Bind(TextBlock.FontSizeProperty, limitText.GetResourceObservable("CaptionFontSize"));
        limitText.Bind(TextBlock.ForegroundProperty, limitText.GetResourceObservable(brushKey));
        indicator.Children.Add(limitText);

        var icon = new PhosphorIcon
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable("IconWarning"));
        icon.Bind(PhosphorIcon.ForegroundProperty, icon.GetResourceObservable(brushKey));
        indicator.Children.Add(icon);

        return indicator;
    }
}
