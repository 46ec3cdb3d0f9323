/*
 * Builds the Avalonia controls for a coverage details view in code rather than markup. Build_1
 * wraps Build_2 in a data template for scene annotation rows. Build_2 lays out one bordered row:
 * kind and resolved pills on the left, body text and anchor excerpt on the right. Build_3 builds a
 * chip button whose label, count badge, selection class and command come from its data context.
 * All bindings resolve against the DataContext each control inherits, so none of these methods
 * reads a view model directly.
 */
#pragma warning disable 1591

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage
{
    using System;
    using global::Avalonia;
    using global::Avalonia.Automation;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Templates;
    using global::Avalonia.Data;
    using global::Avalonia.Input;
    using global::Avalonia.Input;
    using global::Avalonia.Layout;
    using global::Avalonia.Media;
    using global::Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
    using controls = global::Avalonia.Controls;

    public partial class DetailsView : UserControl
    {
        private partial class XamlClosure_3
        {
            /// <summary>
            /// The template ignores the item and name scope it receives and calls Build_2 for each
            /// item, so every row gets its own control tree; the row reaches its view model through
            /// the DataContext that the items host sets on the built control.
            /// </summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                return new FuncDataTemplate<SceneAnnotationRowVm>((row, nameScope) => (Control)Build_2(serviceProvider));
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                var row = new Border();
                row.Classes.Add("coverage-row");
                // The accessible name uses the same KindLabel that the first pill shows, so
                // assistive tools announce the row by its kind.
                row.Bind(AutomationProperties.NameProperty, new Binding("KindLabel"));

                // The Auto column is as wide as the widest pill, and the Star column gives the
                // texts all the remaining width.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                    }
                };
                // Spacing comes from a resource observable, so it takes effect once the grid joins
                // a tree where CoverageRowActionGap is found, and it follows later changes to that
                // resource.
                grid.Bind(Grid.ColumnSpacingProperty, grid.GetResourceObservable("CoverageRowActionGap"));
                row.Child = grid;

                var tags = new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(tags, 0);
                grid.Children.Add(tags);

                var namePill = new Border();
                namePill.Classes.Add("pill");
                var nameText = new TextBlock();
                nameText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
                namePill.Child = nameText;
                tags.Children.Add(namePill);

                var resolvedPill = new Border();
                resolvedPill.Classes.Add("pill");
                // When IsResolved is false the pill is invisible and takes no layout space, so the
                // stack leaves no gap under the kind pill.
                resolvedPill.Bind(Visual.IsVisibleProperty, new Binding("IsResolved"));
                resolvedPill.Child = new TextBlock { Text = "Resolved" };
                tags.Children.Add(resolvedPill);

                var texts = new StackPanel { Spacing = 4 };
                Grid.SetColumn(texts, 1);
                grid.Children.Add(texts);

                // Wrapping together with MaxLines lets the body span several lines, and any text
                // beyond the resource's line count ends in an ellipsis.
                var bodyText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                bodyText.Bind(TextBlock.TextProperty, new Binding("Body"));
                bodyText.Classes.Add("body-primary");
                bodyText.Bind(TextBlock.MaxLinesProperty, bodyText.GetResourceObservable("CoverageExcerptMaxLines"));
                texts.Children.Add(bodyText);

                var excerptText = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                excerptText.Bind(TextBlock.TextProperty, new Binding("AnchorExcerpt"));
                // The excerpt is hidden entirely when HasAnchorExcerpt is false, rather than shown
                // as an empty line.
                excerptText.Bind(Visual.IsVisibleProperty, new Binding("HasAnchorExcerpt"));
                excerptText.Classes.Add("meta");
                excerptText.Classes.Add("prose-excerpt");
                // The body and the excerpt share the CoverageExcerptMaxLines resource, so changing
                // it changes both limits together.
                excerptText.Bind(TextBlock.MaxLinesProperty, excerptText.GetResourceObservable("CoverageExcerptMaxLines"));
                texts.Children.Add(excerptText);

                return row;
            }

            /// <summary>
            /// Unlike Build_1, this returns a control itself rather than a template.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider)
            {
                var chip = new Button();
                chip.Classes.Add("chip-button");
                // The "selected" class is added while IsActive is true and removed when it becomes
                // false, so styles can mark the active chip.
                chip.BindClass("selected", new Binding("IsActive"), null);
                chip.Bind(Button.CommandProperty, new Binding("ActivateCommand"));
                chip.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5
                };
                chip.Content = content;

                var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                label.Classes.Add("meta");
                content.Children.Add(label);

                var badge = new Border();
                badge.Classes.Add("badge");
                var countText = new TextBlock();
                countText.Bind(TextBlock.TextProperty, new Binding("Count"));
                badge.Child = countText;
                content.Children.Add(badge);

                return chip;
            }
        }
    }
}
