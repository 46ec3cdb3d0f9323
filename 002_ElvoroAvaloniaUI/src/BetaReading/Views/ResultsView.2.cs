/*
 * Builds the beta-reading results screen in code as a two-row grid: a filter bar across the top,
 * and below it a comment tree, a draggable splitter and a details column. Almost every control
 * binds by property path to the data context, so the layout keeps no state of its own. The view
 * model holds the filter choices, selection, visibility flags and column widths. Both trees bind
 * the same SelectedNode property two-way, so the view model holds whichever node was picked last
 * in either tree. Paired controls are bound to opposite values of one flag, so only one of each
 * pair shows at a time.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
{
    /// <summary>
    /// Each call constructs a fresh grid with no caching, so calling it twice yields two
    /// independent control trees. Some bindings use string paths instead of nameof:
    /// ShowSelectionTypeLabel, SelectionHint, ShowSelectionHint and CommentsSummaryLinkToolTip.
    /// Renaming those view model properties therefore won't break the build, and the compiler won't
    /// flag the broken bindings. Two ItemsControls bind the same CurrentSuggestedEditGroups
    /// collection, one with the CommentGroup template and one with MarkedPassages, so the same
    /// items render twice in different forms. The question cards list is hidden whenever
    /// HasQuestionCards is false.
    /// </summary>
    private Grid BuildResultsLayout()
    {
        // Row 0 sizes to the filter bar and row 1 takes the remaining height. Column 0's width is
        // bound two-way to MinimumSummaryColumnWidth, so dragging the splitter in the Auto-sized
        // column 1 writes the new width back to the view model. Its MaxWidth comes one-way from
        // MaximumSummaryColumnWidth. The fixed minimums add up to 160 + 4 for the splitter + 240 =
        // 404 units across, and the details border's 8-unit left margin falls inside column 2. In
        // the left box, the main tree gets the star row. The lost-places panel below it is capped
        // at 220 including 4 units of padding per side, leaving 212 for its content.
        return new Grid()
            .ColumnSpacing(0)
            .RowSpacing(8)

            .RowDefinitions(r => r
                .Row(0, GridUnitType.Auto)
                .Row(1, GridUnitType.Star))

            .ColumnDefinitions(def => def
                .Column(c => c
                    .Width(bind(nameof(BetaReadingViewModel.MinimumSummaryColumnWidth)),
                        BindingMode.TwoWay)
                    .MinWidth(160)
                    .MaxWidth(bind(nameof(BetaReadingViewModel.MaximumSummaryColumnWidth)),
                        BindingMode.OneWay))
                .Column(c => c.Width(0, GridUnitType.Auto))
                .Column(c => c.Width(1, GridUnitType.Star).MinWidth(240)))

            .Children(children => children

                .Add(new StackPanel()
                    .Row(0)
                    .Column(0)
                    .ColumnSpan(3)
                    .Orientation(Orientation.Horizontal)
                    .Spacing(10)

                    .Children(c => c
                        .Add(new ListBox()
                            .Classes("view-mode-switch")
                            .HorizontalAlignment(HorizontalAlignment.Left)
                            .SelectedItem(bind(
                                nameof(BetaCommentsPageVm.SelectedDispositionFilter),
                                BindingMode.TwoWay))
                            .ItemsSource(BetaCommentsPageVm.DispositionFilterChoices)
                            .SelectionMode(SelectionMode.AlwaysSelected)
                            .Background(new ImmutableSolidColorBrush(0x00FFFFFF))
                            .BorderThickness(new Thickness(0, 0, 0, 0))
                            .Styles(styles => styles
                                .Add(new Style(selector => selector
                                    .OfType<ListBox>()
                                    .Class("view-mode-switch")
                                    .Child()
                                    .OfType<ListBoxItem>())
                                    .Setters(s =>
                                    {
                                        // The selector matches only ListBoxItems that are children
                                        // of a ListBox with the view-mode-switch class, so other
                                        // list boxes keep their theme padding. The values are 10
                                        // left and right and 5 top and bottom, which gives each
                                        // filter segment side room around its icon and label.
                                        s.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, new Thickness(10, 5, 10, 5)));
                                        // A 5-unit radius on every corner rounds each segment.
                                        // Because the list uses AlwaysSelected, one rounded
                                        // segment stays highlighted whenever the list has items.
                                        s.Add(new Setter(Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)));
                                        // Resetting MinHeight to 0 lets each segment shrink to its
                                        // content plus the 5-unit top and bottom padding, rather
                                        // than any minimum height the theme applies.
                                        s.Add(new Setter(Avalonia.Layout.Layoutable.MinHeightProperty, 0.0));
                                    })))
                            .ItemsPanel(new ItemsPanelTemplate()
                            {
                                Content = new FuncTemplate<Panel?>(
                                    () => new StackPanel()
                                        .Orientation(Orientation.Horizontal)
                                        .HorizontalAlignment(HorizontalAlignment.Left))
                            })
                            .ItemTemplate(new DataTemplate()
                                .DataType(typeof(BetaDispositionFilterChoice))
                                .Content(
                                    new StackPanel()
                                        .Orientation(Avalonia.Layout.Orientation.Horizontal)
                                        .Spacing(6)
                                        .Children(c => c
                                            .Add(new PhosphorIcon()
                                                .VerticalAlignment(VerticalAlignment.Center)
                                                .Bind(PhosphorIcon.IconProperty,
                                                    new Binding($"{nameof(BetaDispositionFilterChoice.Key)}")
                                                        {Converter = new SentenceDispositionSegmentIconConverter()}))
                                            .Add(new TextBlock()
                                                .Text(bind($"{nameof(BetaDispositionFilterChoice.Label)}"))
                                                .VerticalAlignment(VerticalAlignment.Center))))))
                        .Add(new ComboBox()
                            .Classes("compact-control")
                            .SelectedItem(bind(
                                nameof(BetaCommentsPageVm.SelectedReactionFilter),
                                BindingMode.TwoWay))
                            .MinWidth(150)
                            .ItemsSource(BetaCommentsPageVm.ReactionFilterChoices)
                            .ToolTipText("Show only marked passages carrying one stamp")
                            .AutomationProperties(props => props.Name("Filter by flag"))
                            .ItemTemplate(new DataTemplate()
                                .DataType(typeof(BetaReactionFilterChoice))
                                .Content(
                                    new StackPanel()
                                        .Orientation(Avalonia.Layout.Orientation.Horizontal)
                                        .Spacing(6)
                                        .Children(c => c
                                            .Add(new PhosphorIcon()
                                                .VerticalAlignment(VerticalAlignment.Center)
                                                .Bind(PhosphorIcon.IconProperty,
                                                    new Binding($"{nameof(BetaReactionFilterChoice.Key)}")
                                                        {Converter = new ReactionIconConverter()}))
                                            .Add(new TextBlock()
                                                .Text(bind($"{nameof(BetaReactionFilterChoice.Label)}"))
                                                .VerticalAlignment(VerticalAlignment.Center))))))))

                .Add(new Border()
                    .Row(1)
                    .Column(0)
                    .Classes("group-box")
                    .Padding(6)
                    .Child(new Grid()
                        .RowDefinitions(r => r
                            .Row(1, GridUnitType.Star)
                            .Row(0, GridUnitType.Auto)
                            .Row(0, GridUnitType.Auto))
                        .RowSpacing(6)
                        .Children(children => children
                            .Add(new TreeView()
                                .Row(0)
                                .Classes("comment-tree")
                                .ItemsSource(bind(nameof(BetaReadingViewModel.Tree)))
                                .SelectedItem(bind(nameof(BetaReadingViewModel.SelectedNode), BindingMode.TwoWay))
                                .Background(new ImmutableSolidColorBrush(0x00FFFFFF))
                                .BorderThickness(new Thickness(0, 0, 0, 0))
                                .Padding(StaticResource("CommentsScrollerInset"))
                                .HorizontalScrollBarVisibility(ScrollBarVisibility.Disabled)
                                .AllowAutoHide(false)
                                .Resources(r => r
                                    .Add("TreeViewItemIndent", 10.0))
                                .ItemTemplate(
                                    new TreeDataTemplate(treeData => treeData
                                        .DataType(typeof(BetaCommentNodeVm))
                                        .ItemsSource(
                                            bind(nameof(BetaCommentNodeVm.Children)))
                                        .Content(
                                            ViewScript.Compile<BetaCommentNodeVm>(VisualScripts.RowContent)))))

                            .Add(new ToggleButton()
                                .Name("PartCommentsRecycleBinToggle")
                                .Row(1)
                                .Classes("tool")
                                .IsChecked(bind(
                                    nameof(BetaReadingViewModel.IsLostStoryPlacesVisible),
                                    BindingMode.TwoWay))
                                .HorizontalAlignment(HorizontalAlignment.Stretch)
                                .HorizontalContentAlignment(HorizontalAlignment.Left)
                                .ToolTipText("Feedback about places this story no longer has")
                                .AutomationProperties(p => p.Name("Lost places"))
                                .Content(
                                    new Grid()
                                        .ColumnDefinitions(c => c
                                            .Column(0, GridUnitType.Auto)
                                            .Column(1, GridUnitType.Star)
                                            .Column(0, GridUnitType.Auto))
                                        .ColumnSpacing(6)
                                        .Children(children => children
                                            .Add(new PhosphorIcon()
                                                .Column(0)
                                                .VerticalAlignment(VerticalAlignment.Center)
                                                .Bind(PhosphorIcon.IconProperty,
                                                    bindResource("IconDelete")))
                                            .Add(new TextBlock()
                                                .Column(1)
                                                .Text("Lost places")
                                                .Classes("micro-label")
                                                .VerticalAlignment(VerticalAlignment.Center))
                                            .Add(new Border()
                                                .Column(2)
                                                .Classes("badge")
                                                .Child(new TextBlock()
                                                    .Bind(
                                                        TextBlock.TextProperty,
                                                        bind(nameof(BetaReadingViewModel.LostStoryPlaceFeedbackBadgeText)),
                                                        BindingMode.OneWay))))))
                            .Add(new Border()
                                .Row(2)
                                .Classes("group-box")
                                .Padding(4)
                                .MaxHeight(220)
                                .Bind(Visual.IsVisibleProperty,
                                    bind(nameof(BetaReadingViewModel.IsLostStoryPlacesVisible)),
                                    BindingMode.OneWay)
                                .Child(
                                    new Grid()
                                        .Children(children => children
                                            .Add(new TextBlock()
                                                .Text("Feedback about removed story places appears here.")
                                                .Classes("chrome-meta")
                                                .Margin(6)
                                                .IsVisible(bind($"!{nameof(BetaReadingViewModel.HasLostStoryPlaces)}")))
                                            .Add(new TreeView()
                                                .Classes("comment-tree")
                                                .ItemsSource(bind(nameof(BetaReadingViewModel.LostStoryPlaces)))
                                                .IsVisible(bind($"{nameof(BetaReadingViewModel.HasLostStoryPlaces)}"))
                                                .SelectedItem(bind(
                                                    nameof(BetaReadingViewModel.SelectedNode),
                                                    BindingMode.TwoWay))
                                                .Background(new ImmutableSolidColorBrush(0x00FFFFFF))
                                                .BorderThickness(new Thickness(0, 0, 0, 0))
                                                .Padding(StaticResource("CommentsScrollerInset"))
                                                .HorizontalScrollBarVisibility(ScrollBarVisibility.Disabled)
                                                .AllowAutoHide(false)
                                                .Resources(r => r
                                                    .Add("TreeViewItemIndent", 10.0))
                                                .ItemTemplate(new TreeDataTemplate(treeData => treeData
                                                    .DataType(typeof(BetaCommentNodeVm))
                                                    .ItemsSource(
                                                        bind(nameof(BetaCommentNodeVm.Children)))
                                                    .Content(
                                                        ViewScript.Compile<BetaCommentNodeVm>(
                                                            VisualScripts.RowContent)))))))))))

                .Add(new GridSplitter()
                    .Row(1)
                    .Column(1)
                    .Width(4)
                    .ResizeDirection(GridResizeDirection.Columns)
                    .Background(bindResource("ControlStrokeColorDefaultBrush")))

                .Add(new Border()
                    .Row(1)
                    .Column(2)
                    .Classes("group-box")
                    .Padding(0)
                    .Margin(8, 0, 0, 0)
                    .Child(new Grid()
                        .Children(c => c
                            .Add(new ScrollViewer()
                                .Padding(StaticResource("CommentsListInset"))
                                .HorizontalScrollBarVisibility(ScrollBarVisibility.Disabled)
                                .VerticalScrollBarVisibility(ScrollBarVisibility.Auto)
                                .AllowAutoHide(false)
                                .Content(new StackPanel()
                                    .Spacing(10)
                                    .Children(children => children
                                        .Add(new StackPanel()
                                            .Spacing(1)
                                            .Children(c => c
                                                .Add(new Button()
                                                    .Classes("nav-row")
                                                    .Padding(0, 0, 0, 0)
                                                    .Bind(Visual.IsVisibleProperty,
                                                        bind(nameof(BetaReadingViewModel.ShowCommentsSummaryContent)),
                                                        BindingMode.OneWay)
                                                    .Command(
                                                        bind(nameof(BetaReadingViewModel.ShowSummaryContentCommand)))
                                                    .HorizontalAlignment(HorizontalAlignment.Left)
                                                    .HorizontalContentAlignment(HorizontalAlignment.Left)
                                                    .ToolTipText(bind("CommentsSummaryLinkToolTip"))
                                                    .Content(
                                                        new TextBlock()
                                                            .Text(bind(nameof(BetaReadingViewModel.CommentsSummaryLinkText)))
                                                            .Classes("header-page")
                                                            .BindClass("broken-link",
                                                                bind(nameof(BetaReadingViewModel.IsBrokenLink)))
                                                            .TextTrimming(TextTrimming.CharacterEllipsis)))
                                                .Add(new TextBlock()
                                                    .Text(bind(nameof(BetaReadingViewModel.CommentsSummaryLinkText)))
                                                    .Classes("header-page")
                                                    .BindClass("broken-link",
                                                        bind(nameof(BetaReadingViewModel.IsBrokenLink)))
                                                    .IsVisible(bind($"!{nameof(BetaReadingViewModel.ShowCommentsSummaryContent)}"))
                                                    .ToolTipText(bind("CommentsSummaryLinkToolTip"))
                                                    .TextTrimming(TextTrimming.CharacterEllipsis))
                                                .Add(new TextBlock()
                                                    .Classes("chrome-meta")
                                                    .Text(bind(nameof(BetaReadingViewModel.SelectionBreadcrumb)))
                                                    .IsVisible(bind($"{nameof(BetaReadingViewModel.ShowSelectionPublicObjectBreadcrumb)}"))
                                                    .TextTrimming(TextTrimming.CharacterEllipsis))))
                                        .Add(new TextBlock()
                                            .Classes("chrome-meta")
                                            .Text(bind(nameof(BetaReadingViewModel.SelectionTypeLabel)))
                                            .IsVisible(bind("ShowSelectionTypeLabel"))
                                            .TextWrapping(TextWrapping.Wrap))
                                        .Add(new TextBlock()
                                            .Classes("chrome-meta")
                                            .Text(bind("SelectionHint"))
                                            .IsVisible(bind("ShowSelectionHint"))
                                            .TextWrapping(TextWrapping.Wrap))
                                        .Add(new ItemsControl()
                                            .ItemsSource(bind(nameof(BetaReadingViewModel.CurrentSuggestedEditGroups)))
                                            .ItemTemplate(StaticResource("CommentGroup")))
                                        .Add(new ItemsControl()
                                            .ItemsSource(bind(nameof(BetaReadingViewModel.CurrentQuestionCards)))
                                            .IsVisible(bind($"{nameof(BetaReadingViewModel.HasQuestionCards)}"))
                                            .ItemTemplate(StaticResource("QuestionCard")))
                                        .Add(new ItemsControl()
                                            .ItemsSource(bind(nameof(BetaReadingViewModel.CurrentSuggestedEditGroups)))
                                            .ItemTemplate(StaticResource("MarkedPassages"))))))))));
    }
}
