/*
 * Builds the results body of the beta-reading results view in code: a grid with a view-mode switch
 * in its first row and two panes sharing its second row, the metric chart pane and the scrollable
 * metrics summary. Every control gets its data through bindings against the inherited view model.
 * The switch writes SelectedView two-way, and the panes show or hide through IsGraphView and
 * IsOverviewView, so which pane appears depends on the view model keeping those flags in step.
 * BuildResultsBody creates the name scope that BuildMetricsPane registers the chart pane into, so
 * the pane must be built through it.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
        /// <summary>
        /// Builds the results body: a view-mode switch above either the
        /// metric chart pane or the scrollable metrics summary.
        /// </summary>
        private Control BuildResultsBody()
        {
            // Row 0 is sized to the switch and row 1 takes the rest. Both panes are placed in row
            // 1, so they overlap, and only their visibility bindings decide which one is seen.
            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
            // The scope is attached to the root before any child is built, so the registration in
            // BuildMetricsPane lands in this scope rather than an outer one.
            var nameScope = new NameScope();
            NameScope.SetNameScope(root, nameScope);

            // If both panes were visible at once, the summary would be drawn over the chart
            // because it is added later.
            root.Children.Add(BuildViewModeSwitch());
            root.Children.Add(BuildMetricsPane(nameScope));
            root.Children.Add(BuildMetricsSummary());
            return root;
        }

        private Control BuildViewModeSwitch()
        {
            // The ListBox acts as a segmented switch over ViewChoices; its panel and item visuals
            // come from helper methods on this class.
            var viewSwitch = new ListBox
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                SelectionMode = SelectionMode.AlwaysSelected,
                Margin = new Thickness(0, 0, 0, 10),
                ItemsPanel = new FuncTemplate<Panel?>(() => BuildMetricsViewItemsPanel()),
                ItemTemplate = new FuncDataTemplate<BetaMetricsViewChoice>((_, _) => BuildMetricsViewChoiceItem()),
            };
            Grid.SetRow(viewSwitch, 0);
            // The style added below selects on this class, so renaming it here silently drops the
            // item padding and margins.
            viewSwitch.Classes.Add("view-mode-switch");
            viewSwitch.Bind(ItemsControl.ItemsSourceProperty, new Binding("ViewChoices"));
            // AlwaysSelected keeps one choice selected, so the two-way binding never pushes a null
            // view back to SelectedView.
            viewSwitch.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedView") { Mode = BindingMode.TwoWay });
            // The switch has no visible label, so this name is what assistive technology
            // announces.
            AutomationProperties.SetName(viewSwitch, "Metrics view");
            // The style lives in the switch's own Styles, so it reaches only this ListBox's item
            // containers. It tightens their padding, adds a small gap after each item and removes
            // the default minimum height.
            viewSwitch.Styles.Add(new Style(x => x.OfType<ListBox>().Class("view-mode-switch").Child().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                },
            });
            return viewSwitch;
        }

        private Control BuildMetricsPane(INameScope nameScope)
        {
            // The rows hold, in order, the header, the info lines, the chart (taking the remaining
            // height) and the footnote.
            var pane = new Grid
            {
                Name = "PartMetricsPane",
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
            };
            Grid.SetRow(pane, 1);
            // Setting Name in code does not register the control, so it is registered explicitly
            // under the same name for lookups through the root's scope.
            nameScope.Register("PartMetricsPane", pane);
            pane.Bind(Visual.IsVisibleProperty, new Binding("IsGraphView"));

            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 0, 0, 8),
            };
            Grid.SetRow(header, 0);

            // The minimum width keeps the picker from collapsing to its selected label's width
            // when labels are short.
            var metricPicker = new ComboBox
            {
                MinWidth = 200,
                ItemTemplate = new FuncDataTemplate<BetaMetricChoice>((_, _) => BuildMetricChoiceItem()),
            };
            Grid.SetColumn(metricPicker, 0);
            metricPicker.Classes.Add("filter-control");
            // The picker and the plain title share column 0 and are bound to opposite values of
            // HasMetricChoice, so exactly one of them shows; with no choices the selected
            // metric's label is shown as read-only text.
            metricPicker.Bind(Visual.IsVisibleProperty, new Binding("HasMetricChoice"));
            metricPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("MetricChoices"));
            metricPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMetric") { Mode = BindingMode.TwoWay });
            ToolTip.SetTip(metricPicker, "The metric shown in this chart.");
            header.Children.Add(metricPicker);

            var metricTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(metricTitle, 0);
            metricTitle.Classes.Add("header-page");
            metricTitle.Bind(Visual.IsVisibleProperty, new Binding("!HasMetricChoice"));
            // If SelectedMetric is null the binding path cannot resolve and the title shows
            // no text.
            metricTitle.Bind(TextBlock.TextProperty, new Binding("SelectedMetric.Label"));
            header.Children.Add(metricTitle);

            // The toggle sits in the star column and aligns right, so it stays at the header's far
            // edge whatever the picker's width.
            var ownCurveToggle = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Content = "Show your own curve",
            };
            Grid.SetColumn(ownCurveToggle, 1);
            // The overlay toggle is hidden whenever the chart cannot draw a personal curve, but
            // ShowAuthorCurve keeps its value and applies again once the toggle reappears.
            ownCurveToggle.Bind(Visual.IsVisibleProperty, new Binding("Overlay.IsOffered"));
            ownCurveToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("ShowAuthorCurve") { Mode = BindingMode.TwoWay });
            ownCurveToggle.Bind(ToolTip.TipProperty, new Binding("Overlay.ToggleTooltip"));
            header.Children.Add(ownCurveToggle);

            pane.Children.Add(header);

            var infoRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            Grid.SetRow(infoRow, 1);

            var infoStack = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The scope caption stays on one line and ends in an ellipsis when too long, while the
            // two notes below wrap onto further lines.
            var scopeCaption = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            scopeCaption.Bind(TextBlock.TextProperty, new Binding("FactsText"));
            scopeCaption.Classes.Add("chrome-meta");
            infoStack.Children.Add(scopeCaption);

            var sampleSummary = new TextBlock { TextWrapping = TextWrapping.Wrap };
            sampleSummary.Bind(TextBlock.TextProperty, new Binding("Overlay.AgreementNote"));
            sampleSummary.Classes.Add("chrome-meta");
            // Each note is hidden when its flag is false, so a missing note adds no height to the
            // stack.
            sampleSummary.Bind(Visual.IsVisibleProperty, new Binding("Overlay.HasAgreementNote"));
            infoStack.Children.Add(sampleSummary);

            var chartNotice = new TextBlock { TextWrapping = TextWrapping.Wrap };
            chartNotice.Bind(TextBlock.TextProperty, new Binding("Overlay.OutOfRangeNote"));
            chartNotice.Classes.Add("chrome-meta");
            chartNotice.Bind(Visual.IsVisibleProperty, new Binding("Overlay.HasOutOfRangeNote"));
            infoStack.Children.Add(chartNotice);

            infoRow.Children.Add(infoStack);
            pane.Children.Add(infoRow);

            // The chart gets row 2, the only star row, so it grows and shrinks with the available
            // space while the other rows keep their natural height.
            var metricPane = new BetaMetricPane();
            Grid.SetRow(metricPane, 2);
            // The chart control takes Chart as its own DataContext instead of inheriting the
            // view model.
            metricPane.Bind(StyledElement.DataContextProperty, new Binding("Chart"));
            pane.Children.Add(metricPane);

            // The top margin separates the footnote from the chart above it.
            var footnote = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(footnote, 3);
            footnote.Classes.Add("chrome-meta");
            // The footnote binds visibility, text and tooltip separately, so HasOrphanNote alone
            // decides whether it shows, whatever OrphanNoteText holds.
            footnote.Bind(Visual.IsVisibleProperty, new Binding("HasOrphanNote"));
            footnote.Bind(TextBlock.TextProperty, new Binding("OrphanNoteText"));
            footnote.Bind(ToolTip.TipProperty, new Binding("OrphanNoteTooltip"));
            pane.Children.Add(footnote);

            return pane;
        }

        private Control BuildMetricsSummary()
        {
            // Disabling horizontal scrolling constrains the content to the viewer's width, so the
            // wrapping captions break lines instead of extending sideways. Vertical scrolling
            // appears only when the sections overflow.
            var scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            // It shares row 1 with the chart pane and is shown only in the overview view.
            Grid.SetRow(scroller, 1);
            scroller.Bind(Visual.IsVisibleProperty, new Binding("IsOverviewView"));

            var summary = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(2, 0, 8, 0),
            };

            // The heading text is fixed, not bound, so it shows even when the overview has no
            // sections.
            var title = new TextBlock { Text = "METRICS SUMMARY" };
            title.Classes.Add("header-section");
            summary.Children.Add(title);

            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap };
            caption.Bind(TextBlock.TextProperty, new Binding("Overview.FactsText"));
            caption.Classes.Add("chrome-meta");
            summary.Children.Add(caption);

            // Each overview section is rendered by the section template. The list is hidden when
            // HasSections is false, leaving the empty-scope note in its place.
            var sections = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<BetaMetricOverviewSectionVm>((_, _) => BuildOverviewSectionItem()),
            };
            sections.Bind(ItemsControl.ItemsSourceProperty, new Binding("Overview.Sections"));
            sections.Bind(Visual.IsVisibleProperty, new Binding("Overview.HasSections"));
            summary.Children.Add(sections);

            var emptyNote = new TextBlock();
            emptyNote.Classes.Add("chrome-meta");
            // This is bound to the negation of the sections' flag, so exactly one of the list and
            // this note is visible. Its text is fixed rather than bound.
            emptyNote.Bind(Visual.IsVisibleProperty, new Binding("!Overview.HasSections"));
            emptyNote.Text = "No metric scores in this scope yet.";
            summary.Children.Add(emptyNote);

            scroller.Content = summary;
            return scroller;
        }
    }
}
