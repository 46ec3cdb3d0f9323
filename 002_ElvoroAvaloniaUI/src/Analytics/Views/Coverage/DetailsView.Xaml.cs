/*
 * Builds the coverage details page in code: a grid holding a tab control whose selected tab
 * follows ActiveDetailsTabIndex, with Review, Explore, Notes, Ignored and Reference tabs. Each tab
 * holds a scrollable vertical stack of headers, captions, empty-state texts and item lists, bound
 * by path to the inherited data context. Sizes, insets, spacing and item panels come from resource
 * keys through BindResource, so they follow resource changes rather than being fixed at build
 * time. Styles and resources are added before the tree is built, and the name scope is set and
 * completed last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;
using Elvoro.AvaloniaUI.Guidance;

namespace Elvoro.AvaloniaUI.Analytics.Views.Coverage;

public partial class DetailsView : UserControl
{
    /// <summary>The page grid, named "PageGrid" in the name scope.</summary>
    private Grid PageGrid = null!;

    /// <summary>
    /// The annotation row template is added with AddDeferred, so its factory runs on first lookup
    /// rather than here. The order of the Items.Add calls fixes the index each tab gets from
    /// ActiveDetailsTabIndex: 0 is Review and 4 is Reference. The name scope is attached and
    /// completed only after every tab exists, and PageGrid is the only name registered in it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(CreateCoverageStyles());
        AddCoverageResources((ResourceDictionary)Resources);
        ((ResourceDictionary)Resources).AddDeferred("SceneAnnotationRowTemplate", _ => CreateSceneAnnotationRowTemplate());

        var pageGrid = new Grid
        {
            Name = "PageGrid",
            RowDefinitions = new RowDefinitions("*"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Content = pageGrid;
        PageGrid = pageGrid;
        nameScope.Register("PageGrid", pageGrid);
        BindResource(pageGrid, Layoutable.MarginProperty, "CoveragePageInset");

        var tabs = new TabControl
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        Grid.SetRow(tabs, 0);
        Grid.SetColumn(tabs, 0);
        tabs.Classes.Add("coverage-tabs");
        tabs.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("ActiveDetailsTabIndex"));
        pageGrid.Children.Add(tabs);

        tabs.Items.Add(CreateTab("Review", "analytics-details", CreateReviewContent()));
        tabs.Items.Add(CreateTab("Explore", "analytics-details-explore", CreateExploreContent()));
        tabs.Items.Add(CreateTab("Notes", "analytics-details-notes", CreateNotesContent()));
        tabs.Items.Add(CreateTab("Ignored", "analytics-details-ignored", CreateIgnoredContent()));
        tabs.Items.Add(CreateTab("Reference", "analytics-reference", CreateReferenceContent()));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    private static Control CreateReviewContent()
    {
        var stack = CreateSectionStack();

        var meterBlock = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        headerRow.Children.Add(CreateRowHeader("WORLD COVERAGE"));
        headerRow.Children.Add(CreateStatCaption("WorldCoverageText"));
        meterBlock.Children.Add(headerRow);

        // The range is 0 to 1, so WorldCoverageFraction reads as a fraction: 0.25 fills a quarter
        // of the CoverageMeterWidth track.
        var meter = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        meter.Classes.Add("meter");
        BindResource(meter, Layoutable.WidthProperty, "CoverageMeterWidth");
        meter.Bind(RangeBase.ValueProperty, new Binding("WorldCoverageFraction"));
        meterBlock.Children.Add(meter);

        stack.Children.Add(meterBlock);

        // Facets use the wrap panel from resources, so they flow across lines instead of stacking
        // one per row.
        stack.Children.Add(CreateItems(
            "ReviewFacets",
            new FuncDataTemplate<ReviewSeverityFacetVm>((_, _) => CreateSeverityFacetItem()),
            "HorizontalWrapItemsPanel"));
        // A leading "!" in an Avalonia binding path negates the boolean, so this text shows only
        // when HasVisibleReviewFindings is false.
        stack.Children.Add(CreateEmptyState("Nothing at this level.", "!HasVisibleReviewFindings"));
        stack.Children.Add(CreateItems(
            "ReviewGroups",
            new FuncDataTemplate<ReviewKindGroupVm>((_, _) => CreateReviewKindGroupItem())));

        return stack;
    }

    private static Control CreateExploreContent()
    {
        var stack = CreateSectionStack();

        stack.Children.Add(CreateEmptyState("No views available yet.", "!HasExploreCards"));
        stack.Children.Add(CreateItems(
            "ExploreBucket.Cards",
            new FuncDataTemplate<ExploreCardVm>((_, _) => CreateExploreCardItem()),
            "CoverageCardStackPanel"));

        return stack;
    }

    private static Control CreateNotesContent()
    {
        var stack = CreateSectionStack();

        var headerRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The header row shows when HasSceneAnnotations is true and the empty state below shows
        // when it is false, so only one of the two is visible at a time.
        headerRow.Bind(Visual.IsVisibleProperty, new Binding("HasSceneAnnotations"));
        headerRow.Children.Add(CreateRowHeader("NOTES AND COMMENTS"));
        headerRow.Children.Add(CreateStatCaption("SceneAnnotationSummaryText"));
        stack.Children.Add(headerRow);

        stack.Children.Add(CreateEmptyState("No notes or comments yet.", "!HasSceneAnnotations"));
        stack.Children.Add(CreateItems(
            "SceneAnnotations",
            new FuncDataTemplate<SceneAnnotationGroupVm>((_, _) => CreateAnnotationGroupItem())));

        return stack;
    }

    private Control CreateIgnoredContent()
    {
        var stack = CreateSectionStack();

        // Each block binds its own flag, so muted checks can show while the findings block stays
        // hidden, and the other way round.
        stack.Children.Add(CreateEmptyState("Nothing ignored.", "!HasIgnoredIssues"));

        var mutedBlock = CreateGroupBlock("HasMutedReviewTypes");
        mutedBlock.Children.Add(CreateGroupHeader("MUTED CHECKS"));
        mutedBlock.Children.Add(CreateItems(
            "MutedReviewTypes",
            new FuncDataTemplate<MutedReviewTypeVm>((_, _) => CreateMutedReviewTypeItem())));
        stack.Children.Add(mutedBlock);

        var findingsBlock = CreateGroupBlock("HasIgnoredFindings");
        findingsBlock.Children.Add(CreateGroupHeader("IGNORED FINDINGS"));
        findingsBlock.Children.Add(CreateItems(
            "IgnoredIssues",
            new FuncDataTemplate<IgnoredIssueRowVm>((_, _) => CreateIgnoredIssueItem())));
        stack.Children.Add(findingsBlock);

        return stack;
    }

    private Control CreateReferenceContent()
    {
        var stack = CreateSectionStack();

        // Passing null skips the IsVisible binding, so the intro blocks are always shown.
        var reviewIntro = CreateGroupBlock(null);
        reviewIntro.Children.Add(CreateSectionHeader("Reference.ReviewSectionTitle"));
        reviewIntro.Children.Add(CreateBodyText("Reference.ReviewSectionIntro"));
        stack.Children.Add(reviewIntro);

        stack.Children.Add(CreateItems(
            "Reference.ReviewTiers",
            new FuncDataTemplate<ReviewTierSectionVm>((_, _) => CreateReviewTierReferenceItem()),
            "CoverageCardStackPanel"));

        var exploreIntro = CreateGroupBlock(null);
        exploreIntro.Children.Add(CreateSectionHeader("Reference.ExploreSectionTitle"));
        exploreIntro.Children.Add(CreateBodyText("Reference.ExploreSectionIntro"));
        stack.Children.Add(exploreIntro);

        stack.Children.Add(CreateItems(
            "Reference.ExploreViews",
            new FuncDataTemplate<ExploreViewReferenceVm>((_, _) => CreateExploreViewReferenceItem())));

        return stack;
    }

    private static TabItem CreateTab(string header, string anchorId, Control content)
    {
        var tab = new TabItem { Header = header };
        TourAnchors.SetId(tab, anchorId);

        // Disabling horizontal scrolling limits content to the tab's width, which lets wrapping
        // text such as body and empty-state blocks wrap instead of widening the page.
        // AllowAutoHide set to false keeps the vertical bar visible whenever it is needed.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            AllowAutoHide = false,
        };
        BindResource(scroller, TemplatedControl.PaddingProperty, "CoverageTabContentInset");
        scroller.Content = content;
        tab.Content = scroller;

        return tab;
    }

    private static StackPanel CreateSectionStack()
    {
        var stack = new StackPanel();
        stack.Classes.Add("editor-section-stack");
        return stack;
    }

    private static StackPanel CreateGroupBlock(string? visiblePath)
    {
        var block = new StackPanel();
        // The block's spacing comes from a resource key, which sets the gap between a group header
        // and the items under it.
        BindResource(block, StackPanel.SpacingProperty, "CoverageGroupHeaderGap");
        if (visiblePath != null)
        {
            block.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        }
        return block;
    }

    private static TextBlock CreateRowHeader(string text)
    {
        var header = CreateGroupHeader(text);
        // Clears any margin set on the group header and centres it vertically, so it lines up with
        // the stat caption beside it in a horizontal row.
        header.Margin = new Thickness(0);
        header.VerticalAlignment = VerticalAlignment.Center;
        return header;
    }

    private static TextBlock CreateGroupHeader(string text)
    {
        var header = new TextBlock { Text = text };
        header.Classes.Add("header-group");
        return header;
    }

    private static TextBlock CreateStatCaption(string path)
    {
        var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        caption.Classes.Add("stat-cap");
        caption.Bind(TextBlock.TextProperty, new Binding(path));
        return caption;
    }

    private static TextBlock CreateSectionHeader(string path)
    {
        var header = new TextBlock();
        header.Bind(TextBlock.TextProperty, new Binding(path));
        header.Classes.Add("header-section");
        return header;
    }

    private static TextBlock CreateBodyText(string path)
    {
        var body = new TextBlock { TextWrapping = TextWrapping.Wrap };
        body.Bind(TextBlock.TextProperty, new Binding(path));
        body.Classes.Add("body");
        return body;
    }

    private static TextBlock CreateEmptyState(string text, string visiblePath)
    {
        // The message text is fixed, and only its visibility is bound; callers pass a negated flag
        // path for visiblePath.
        var empty = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
        };
        empty.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        empty.Classes.Add("empty-state");
        return empty;
    }

    private static ItemsControl CreateItems(string itemsPath, IDataTemplate itemTemplate, string? panelKey = null)
    {
        var items = new ItemsControl();
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        // With no panelKey, the ItemsControl keeps its default panel. Otherwise the panel template
        // is looked up by key, for example "CoverageCardStackPanel" for card lists.
        if (panelKey != null)
        {
            BindResource(items, ItemsControl.ItemsPanelProperty, panelKey);
        }
        items.ItemTemplate = itemTemplate;
        return items;
    }

    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        // GetResourceObservable yields the key's current value and then each new value when
        // resources change, so the property updates the way a DynamicResource does.
        target.Bind(property, target.GetResourceObservable(key));
    }
}
