/*
 * Builds a single result row in code instead of XAML, as a three-column grid holding an icon cell,
 * title and detail text, and a badge. Every binding names a property path without a source, so it
 * resolves against whatever DataContext the row inherits. CreateRowIcon supplies the overlapping
 * type icons, each shown or hidden by its own flag binding.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// Beta Reading results pane: each result row shows a type icon, its title and detail,
/// and a badge.
/// </summary>
public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    public ResultsView() => InitializeComponent();

    /// <summary>
    /// If the DataContext lacks a bound property name, that control property simply keeps its
    /// default value.
    /// </summary>
    private static Control BuildResultRow()
    {
        // The star text column takes the leftover width between the two Auto columns, which is
        // what lets long titles trim with an ellipsis.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 1, 0, 1),
        };
        row.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));

        var iconHost = new Panel
        {
            Width = 16,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(iconHost, 0);
        row.Children.Add(iconHost);
        // All three icons share one Panel cell, so only their visibility flags decide which shows;
        // two true flags would draw icons on top of each other.
        iconHost.Children.Add(CreateRowIcon("IsFolder", "IconFolder", true));
        iconHost.Children.Add(CreateRowIcon("IsDocument", "IconDocument", true));
        // Passing false leaves out the row-icon class, so styles keyed to that class don't reach
        // the broken-link icon.
        iconHost.Children.Add(CreateRowIcon("IsBrokenLink", "IconBrokenLink", false));

        var texts = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(texts, 1);
        row.Children.Add(texts);

        var title = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The broken-link style class is added to the title only while IsBrokenLink is true.
        title.BindClass("broken-link", new Binding("IsBrokenLink"), null);
        texts.Children.Add(title);

        var detail = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("chrome-meta");
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
        texts.Children.Add(detail);

        var badge = new Border();
        Grid.SetColumn(badge, 2);
        badge.Classes.Add("badge");
        // The badge is hidden unless HasBadge is true, and its tooltip is separate from the row's
        // tooltip.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        badge.Bind(ToolTip.TipProperty, new Binding("BadgeToolTip"));
        row.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        badge.Child = badgeText;

        return row;
    }

    private static PhosphorIcon CreateRowIcon(string visibilityPath, string iconResourceKey, bool isRowIcon)
    {
        var icon = new PhosphorIcon();
        if (isRowIcon)
            icon.Classes.Add("row-icon");
        icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        // The icon follows the resource as an observable, so it updates if the resource behind
        // that key later changes.
        icon.Bind(PhosphorIcon.IconProperty, icon.GetResourceObservable(iconResourceKey));
        icon.VerticalAlignment = VerticalAlignment.Center;
        return icon;
    }
}
