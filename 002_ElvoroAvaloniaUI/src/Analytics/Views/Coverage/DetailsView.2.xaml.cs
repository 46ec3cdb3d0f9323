/*
 * Builds one collapsible coverage section: a collapsed Expander whose header shows a glyph beside
 * a wrapping title, and whose body shows an explanation plus an optional meta line. Every value
 * comes from bindings on the inherited data context (Title, Glyph, IconBrush, Explanation,
 * ShownWhenText, HasMeta), so each call returns a fresh, unshared tree that any matching item can
 * fill.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage
{
    public partial class DetailsView : UserControl
    {
        // ---------- Collapse / expand ----------

        private static Expander BuildSection()
        {
            var header = new Border();
            header.Classes.Add("coverage-row");
            // The header is a Border, so it is given the same Title as its automation name for
            // assistive tools to announce.
            header.Bind(AutomationProperties.NameProperty, new Binding("Title"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            };
            // Follows the resource rather than reading it once, so the gap updates if the resource
            // changes or only becomes reachable once the grid is in the tree.
            grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("CoverageRowActionGap"));

            var icon = new PhosphorIcon
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            Grid.SetColumn(icon, 0);
            icon.Bind(PhosphorIcon.IconProperty, new Binding("Glyph"));
            icon.Bind(PhosphorIcon.ForegroundProperty, new Binding("IconBrush"));
            grid.Children.Add(icon);

            var title = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("header-section");
            grid.Children.Add(title);

            header.Child = grid;

            var content = new Border();
            content.Classes.Add("coverage-row");

            var container = new StackPanel { Spacing = 3 };

            var body = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            body.Bind(TextBlock.TextProperty, new Binding("Explanation"));
            body.Classes.Add("body");
            container.Children.Add(body);

            var meta = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
            };
            meta.Bind(TextBlock.TextProperty, new Binding("ShownWhenText"));
            meta.Classes.Add("meta");
            // Hides the meta line entirely when HasMeta is false, so no empty text row appears.
            meta.Bind(Visual.IsVisibleProperty, new Binding("HasMeta"));
            container.Children.Add(meta);

            content.Child = container;

            var section = new Expander
            {
                IsExpanded = false,
                Header = header,
                Content = content,
            };
            section.Classes.Add("section");
            return section;
        }
    }
}
