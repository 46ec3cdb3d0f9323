using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

// The item templates and page bodies the code-built results view names and no other piece holds.
public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    private static Styles CreateSharedStyles() => BetaSharedStyles.Create();

    /// <summary>One typed comment: the reader's swatch and name, the remark, and the author's disposition chip.</summary>
    private static Control BuildCommentRow() => BuildReaderRemarkRow(nameof(BetaCommentVm.Comment));

    /// <summary>One reader's answer to a question card: swatch, name, answer and disposition chip.</summary>
    private static Control BuildQuestionAnswer() => BuildReaderRemarkRow(nameof(BetaQuestionAnswerVm.Text));

    /// <summary>A reader's swatch and name over the remark at <paramref name="remarkPath"/>, and the disposition chip.</summary>
    private static Control BuildReaderRemarkRow(string remarkPath)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 6,
            Margin = new Thickness(0, 3, 0, 3),
        };

        var swatch = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 5, 0, 0) };
        swatch.Bind(Shape.FillProperty, new Binding(nameof(BetaCommentVm.SwatchBrush)));
        Grid.SetColumn(swatch, 0);
        row.Children.Add(swatch);

        var text = new StackPanel { Spacing = 1 };
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var reader = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        reader.Classes.Add("chrome-meta");
        reader.Bind(TextBlock.TextProperty, new Binding(nameof(BetaCommentVm.ReaderName)));
        text.Children.Add(reader);

        var remark = new TextBlock { TextWrapping = TextWrapping.Wrap };
        remark.Classes.Add("body-primary");
        remark.Bind(TextBlock.TextProperty, new Binding(remarkPath));
        text.Children.Add(remark);

        var disposition = new DispositionChipView { VerticalAlignment = VerticalAlignment.Top };
        Grid.SetColumn(disposition, 2);
        row.Children.Add(disposition);
        return row;
    }

    /// <summary>One metric in the metric picker: its name.</summary>
    private static Control BuildMetricChoiceItem() => LabelText(nameof(BetaMetricChoice.Label));

    /// <summary>One entry of the metrics view switch: its label, with its description as the tooltip.</summary>
    private static Control BuildMetricsViewChoiceItem()
    {
        var label = LabelText(nameof(BetaMetricsViewChoice.Label));
        label.Bind(ToolTip.TipProperty, new Binding(nameof(BetaMetricsViewChoice.Description)));
        return label;
    }

    /// <summary>The metrics view switch lays its entries out side by side, like segmented pills.</summary>
    private static Panel BuildMetricsViewItemsPanel() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };

    /// <summary>One scope of the metrics overview: its label over its metric rows.</summary>
    private static Control BuildOverviewSectionItem()
    {
        var section = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };
        var label = LabelText(nameof(BetaMetricOverviewSectionVm.ScopeLabel));
        label.Classes.Add("header-section");
        section.Children.Add(label);

        var rows = new ItemsControl { ItemTemplate = new FuncDataTemplate<BetaMetricOverviewRowVm>((_, _) => CreateMetricOverviewRow()) };
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(BetaMetricOverviewSectionVm.MetricRows)));
        section.Children.Add(rows);
        return section;
    }

    /// <summary>One timeline in the results timeline filter: its label.</summary>
    private static Control BuildTimelineChoiceItem() => LabelText(nameof(BetaFeedbackTimelineChoice.Label));

    /// <summary>One page in the results rail: its title over its subtitle.</summary>
    private static Control BuildPageRailItem()
    {
        var item = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        item.Children.Add(LabelText(nameof(IBetaReadingPage.Title)));
        var subtitle = LabelText(nameof(IBetaReadingPage.Subtitle));
        subtitle.Classes.Add("chrome-meta");
        subtitle.FontSize = 11;
        item.Children.Add(subtitle);
        return item;
    }

    /// <summary>The retention page: its reader facts and legend over the retention chart, beside where readers stopped.</summary>
    private static Control BuildRetentionReadingPage() => BuildRetentionSection();

    /// <summary>The metrics page: the view switch over the metric chart or the metrics overview.</summary>
    private Control BuildMetricsPage() => BuildResultsBody();

    /// <summary>The key points page: the group report when there is one.</summary>
    private static Control BuildKeyPointsPage()
    {
        var summary = new BetaGroupSummaryView();
        summary.Bind(DataContextProperty, new Binding(nameof(BetaKeyPointsPageVm.Summary)));
        // The view's own DataContext is the summary, so the page's flag is read on a panel around it.
        var page = new Panel { Children = { summary } };
        page.Bind(IsVisibleProperty, new Binding(nameof(BetaKeyPointsPageVm.HasSummary)));
        return page;
    }

    /// <summary>
    /// The comments page: the places of the story as a list beside the comment groups of the place
    /// chosen in it.
    /// </summary>
    private Control BuildCommentsPage()
    {
        var page = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };

        var places = new TreeView
        {
            MinWidth = 160,
            ItemTemplate = new FuncTreeDataTemplate<BetaCommentNodeVm>(
                (_, _) => LabelText(nameof(BetaCommentNodeVm.Title)),
                node => node.Children),
        };
        places.Classes.Add("comment-tree");
        places.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(BetaCommentsPageVm.Nodes)));
        places.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(BetaCommentsPageVm.SelectedNode)) { Mode = BindingMode.TwoWay });
        page.Children.Add(places);

        var questions = new ItemsControl { ItemTemplate = ResultsTemplates.CreateQuestionCardTemplate() };
        questions.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(BetaCommentsPageVm.VisibleQuestions)));
        questions.Bind(IsVisibleProperty, new Binding(nameof(BetaCommentsPageVm.HasVisibleQuestions)));

        var groups = new ItemsControl { ItemTemplate = new FuncDataTemplate<BetaCommentGroupVm>((_, _) => BuildCommentGroup()) };
        groups.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(BetaCommentsPageVm.VisibleGroups)));

        var emptyText = LabelText(nameof(BetaCommentsPageVm.ScopeEmptyText));
        emptyText.Classes.Add("chrome-meta");
        emptyText.Bind(IsVisibleProperty, new Binding(nameof(BetaCommentsPageVm.HasScopeEmptyText)));

        var filteredEmptyText = LabelText(nameof(BetaCommentsPageVm.FilteredEmptyText));
        filteredEmptyText.Classes.Add("chrome-meta");
        filteredEmptyText.Bind(IsVisibleProperty, new Binding(nameof(BetaCommentsPageVm.HasFilteredEmptyText)));

        var column = new StackPanel { Spacing = 8, Children = { emptyText, filteredEmptyText, questions, groups } };
        var scroller = new ScrollViewer { Content = column };
        Grid.SetColumn(scroller, 1);
        page.Children.Add(scroller);
        return page;
    }

    /// <summary>The snapshot peek: the passage as the reader read it.</summary>
    private static Control BuildSnapshotPeek() => (Control)ResultsViewBuilder.BuildSnapshotPeekView(null!);

    private static TextBlock LabelText(string path)
    {
        var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }
}
