/*
 * Builds in code a collapsed expander for one coverage entry. Its header shows an icon and a
 * wrapping title, and its body stacks three wrapping text lines. Every value comes from a relative
 * binding path, so the section shows data only once an inherited data context supplies those
 * properties.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

public partial class DetailsView : UserControl
{
    private Expander BuildCoverageSection()
    {
        var section = new Expander();
        section.Classes.Add("section");
        section.IsExpanded = false;

        var headerRow = new Border();
        section.Header = headerRow;
        headerRow.Classes.Add("coverage-row");
        // The accessible name reuses the Label binding, so screen readers announce the same text
        // as the title.
        headerRow.Bind(AutomationProperties.NameProperty, new Binding("Label"));

        var headerGrid = new Grid();
        headerRow.Child = headerGrid;
        // Auto fits the icon, and the star column gives the title the remaining width to wrap in.
        headerGrid.ColumnDefinitions = new ColumnDefinitions("Auto,*");
        // Spacing is applied only when the resource exists and is a double; otherwise the grid
        // keeps its default.
        if (this.TryFindResource("CoverageRowActionGap", out var gap) && gap is double spacing)
        {
            headerGrid.ColumnSpacing = spacing;
        }

        var icon = new PhosphorIcon();
        headerGrid.Children.Add(icon);
        Grid.SetColumn(icon, 0);
        icon.Bind(PhosphorIcon.IconProperty, new Binding("IconKind"));
        icon.VerticalAlignment = VerticalAlignment.Top;
        // Top alignment plus a small top margin keep the icon beside the title's first line
        // instead of centring it on wrapped text.
        icon.Margin = new Avalonia.Thickness(0, 2, 0, 0);

        var titleText = new TextBlock();
        headerGrid.Children.Add(titleText);
        Grid.SetColumn(titleText, 1);
        titleText.Bind(TextBlock.TextProperty, new Binding("Label"));
        titleText.Classes.Add("header-section");
        titleText.Classes.Add("coverage-important");
        titleText.TextWrapping = TextWrapping.Wrap;

        var contentRow = new Border();
        section.Content = contentRow;
        contentRow.Classes.Add("coverage-row");

        var contentPanel = new StackPanel();
        contentRow.Child = contentPanel;
        contentPanel.Spacing = 3;

        var metaText = new TextBlock();
        contentPanel.Children.Add(metaText);
        metaText.Bind(TextBlock.TextProperty, new Binding("SeverityLabel"));
        metaText.Classes.Add("meta");
        metaText.TextWrapping = TextWrapping.Wrap;

        var docsText = new TextBlock();
        contentPanel.Children.Add(docsText);
        docsText.Bind(TextBlock.TextProperty, new Binding("Trigger"));
        docsText.Classes.Add("body");
        docsText.TextWrapping = TextWrapping.Wrap;

        var suppressedText = new TextBlock();
        contentPanel.Children.Add(suppressedText);
        suppressedText.Bind(TextBlock.TextProperty, new Binding("DestinationText"));
        suppressedText.Classes.Add("meta");
        suppressedText.TextWrapping = TextWrapping.Wrap;

        // Nothing here attaches the expander or sets its data context; the caller does both.
        return section;
    }
}
