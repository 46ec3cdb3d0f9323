/*
 * Builds the Beta Reading results screen in code rather than markup, using bindings to named
 * properties on the bound BetaReadingViewModel for every value it shows. InitializeComponent first
 * registers resources and styles, then builds the header band, page rail, no-results panel and
 * results grid, and places them in a two-row, two-column grid. The order matters because
 * BuildHeaderBand looks up the deferred "LevelSelector" resource while it is building the layer
 * filter. The no-results panel and the results grid share one cell and take turns through opposite
 * HasFeedbackInScope bindings. The named parts are registered in a NameScope, which is attached to
 * the view and completed last.
 */
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Messaging;
using XamlMcp.Avalonia;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.License.Contracts;

namespace Elvoro.AvaloniaUI.BetaReading.Views
{
    /// <summary>
    /// The Results part of Beta Reading: a header band with the story, group, timeline,
    /// layer and reader filters, and below it the page rail with the active page beside it.
    ///
    /// The page rail is a ListBox; the page templates are keyed on the page ViewModel type.
    /// </summary>
    public partial class ResultsView : BoundViewControl<BetaReadingViewModel>
    {
        /// <summary>
        /// These three parts are assigned in InitializeComponent. The null! initialisers only
        /// silence nullable warnings, so reading any of them before that method runs yields null.
        /// </summary>
        private Border PartHeaderBand = null!;
        private ListBox PageRail = null!;
        private Grid PartResultsContent = null!;

        /// <summary>
        /// Resources are added before any part is built because AddDeferred stores factories that
        /// run on first lookup. The layer filter's FindStaticResource("LevelSelector") call is what
        /// first invokes CreateLevelSelectorTemplate. In the outer grid, the header occupies row 0
        /// across both columns and the rail sits at row 1, column 0. The no-results panel and
        /// PartResultsContent both sit at row 1, column 1, and visibility bindings decide which one
        /// shows.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();

            var resources = (ResourceDictionary)Resources;
            resources.Add("CommentsScrollerInset", new Thickness(0, 0, 14, 0));
            resources.Add("CommentsListInset", new Thickness(14, 10, 28, 10));
            resources.AddDeferred("LevelSelector", _ => CreateLevelSelectorTemplate());
            resources.AddDeferred("MetricsOverviewMeter", _ => CreateMetricOverviewRow());
            resources.AddDeferred("CommentGroup", _ => BuildCommentGroup());
            resources.AddDeferred("MarkedPassages", _ => ResultsTemplates.BuildMarkedPassagesPanel());
            resources.AddDeferred("QuestionCard", _ => ResultsTemplates.BuildQuestionCard());

            Styles.Add(CreateSharedStyles());
            AddViewStyles();

            PartHeaderBand = BuildHeaderBand();
            nameScope.Register("PartHeaderBand", PartHeaderBand);

            PageRail = BuildPageRail();
            nameScope.Register("PageRail", PageRail);

            PartResultsContent = BuildResultsContent();
            nameScope.Register("PartResultsContent", PartResultsContent);

            Content = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*"),
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children =
                {
                    PartHeaderBand,
                    PageRail,
                    BuildNoResultsState(),
                    PartResultsContent,
                },
            };

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Each style is appended to this view's Styles after the shared styles. A later style of
        /// equal specificity overrides an earlier one for the same property, so appending order
        /// decides which setter wins.
        /// </summary>
        private void AddViewStyles()
        {
            // Applies only to Expanders carrying the comment-group class. Padding is zeroed here,
            // and the header toggle gets its own padding in the next style.
            Styles.Add(new Style(x => x.OfType<Expander>().Class("comment-group"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LayerFillColorAltBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("ControlStrokeColorDefaultBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                },
            });

            // This selector reaches inside the Expander's control template for a ToggleButton
            // named ExpanderHeader. If the active theme's template uses another name, the style
            // matches nothing and the header keeps the theme's padding and minimum height.
            Styles.Add(new Style(x => x.OfType<Expander>().Class("comment-group").Template().OfType<ToggleButton>().Name("ExpanderHeader"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                },
            });

            // The two-way binding ties each tree node's expanded state to an IsExpanded property
            // on that node's data item. Opening or closing a node writes back to the item, and
            // changing the item opens or closes the node.
            Styles.Add(new Style(x => x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<TreeViewItem>())
            {
                Setters =
                {
                    new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }),
                },
            });

            // Uses the same selector as the previous style but sets different properties, so the
            // two do not conflict. Zeroing MinHeight lets the 3-pixel vertical padding decide the
            // row height.
            Styles.Add(new Style(x => x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<TreeViewItem>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 3, 4, 3)),
                },
            });

            // Targets the chevron container inside the TreeViewItem template by its PART_ name,
            // adding 6 pixels on each side of the expand arrow.
            Styles.Add(new Style(x => x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<TreeViewItem>()
                .Template().OfType<Panel>().Name("PART_ExpandCollapseChevronContainer"))
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0)),
                },
            });

            // Gives row icons in the comment tree the secondary text brush by default. The
            // following style brightens them on hover or selection.
            Styles.Add(new Style(x => x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<PhosphorIcon>().Class("row-icon"))
            {
                Setters =
                {
                    new Setter(PhosphorIcon.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")),
                },
            });

            // Selectors.Or matches an icon when its TreeViewItem has either the :pointerover or
            // the :selected pseudo-class. Both pseudo-classes are written through Class with a
            // leading colon.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<TreeViewItem>().Class(":pointerover")
                    .Descendant().OfType<PhosphorIcon>().Class("row-icon"),
                x.OfType<TreeView>().Class("comment-tree").Descendant().OfType<TreeViewItem>().Class(":selected")
                    .Descendant().OfType<PhosphorIcon>().Class("row-icon")))
            {
                // This style is declared after the default row-icon style and matches the same
                // icons, so on hover or selection this primary brush replaces the secondary one.
                Setters =
                {
                    new Setter(PhosphorIcon.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
                },
            });

            // Matches only buttons that carry both the chip-icon and isolated classes, and colours
            // every PhosphorIcon inside them with the accent text brush.
            Styles.Add(new Style(x => x.OfType<Button>().Class("chip-icon").Class("isolated").Descendant().OfType<PhosphorIcon>())
            {
                Setters =
                {
                    new Setter(PhosphorIcon.ForegroundProperty, new DynamicResourceExtension("AccentTextFillColorPrimaryBrush")),
                },
            });

            // Equal MinHeight and MaxHeight of 40 fix every rail item at 40 pixels tall. The fixed
            // width of 130 sets the width of the rail's Auto column.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("results-page-rail").Descendant().OfType<ListBoxItem>())
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 130d),
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(Layoutable.MaxHeightProperty, 40d),
                    new Setter(TemplatedControl.FontSizeProperty, 18d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 6, 16, 6)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
        }

        /// <summary>
        /// Lays the filters out in a six-column grid: five Auto columns followed by one star
        /// column. Each filter sets its own Grid.Column from 0 to 5, and any filter whose
        /// visibility binding is false takes up no width in its Auto column.
        /// </summary>
        private Border BuildHeaderBand()
        {
            // Shown only when HasMultipleBooks is true. The story is displayed as a read-only
            // label rather than a picker, and CharacterEllipsis trims names that do not fit the
            // available width.
            var storyFilter = new StackPanel
            {
                [Grid.ColumnProperty] = 0,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                [!Visual.IsVisibleProperty] = new Binding("HasMultipleBooks"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = "Story", Classes = { "chrome-meta" }, VerticalAlignment = VerticalAlignment.Center },
                    new Border
                    {
                        Classes = { "compact-control" },
                        Padding = new Thickness(8, 5, 8, 5),
                        MinWidth = 140,
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("ActiveFeedbackBookLabel"),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                    },
                },
            };

            // A multi-select EntityPickerControl whose header text, items and tooltip all come
            // from view-model properties. The whole group is hidden when HasResultsGroupChoice is
            // false.
            var groupFilter = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("HasResultsGroupChoice"),
                Children =
                {
                    new TextBlock { Text = "Group", Classes = { "chrome-meta" }, VerticalAlignment = VerticalAlignment.Center },
                    new EntityPickerControl
                    {
                        Width = 240,
                        Mode = EntityPickerMode.Multiple,
                        [!EntityPickerControl.HeaderProperty] = new Binding("ResultsGroupPickerSummary"),
                        [!EntityPickerControl.ItemsSourceProperty] = new Binding("ResultsGroupChoices"),
                        [!ToolTip.TipProperty] = new Binding("ResultsGroupPickerTooltip"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };

            // SelectedTimelineFilter is bound two-way, so picking an entry updates the view model
            // and a change in the view model moves the selection. The tooltip is a fixed string
            // assigned through the plain indexer, not a binding. The item template is typed to
            // BetaFeedbackTimelineChoice.
            var timelineBox = new ComboBox
            {
                Width = 240,
                Classes = { "filter-control" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("TimelineFilterChoices"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTimelineFilter") { Mode = BindingMode.TwoWay },
                [ToolTip.TipProperty] = "The timeline these responses were answered for.",
                ItemTemplate = new FuncDataTemplate<BetaFeedbackTimelineChoice>((_, _) => BuildTimelineChoiceItem()),
            };
            // Added to this ComboBox's own Styles, so it affects only its items. Each
            // ComboBoxItem's IsEnabled follows the IsEnabled property of its
            // BetaFeedbackTimelineChoice, so disabled timelines are listed but cannot be picked.
            timelineBox.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
            {
                Setters =
                {
                    new Setter(InputElement.IsEnabledProperty, new Binding("IsEnabled")),
                },
            });

            // Left alignment keeps the timeline box at its 240-pixel width inside its Auto column.
            var timelineFilter = new StackPanel
            {
                [Grid.ColumnProperty] = 2,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                [!Visual.IsVisibleProperty] = new Binding("HasTimelineFilter"),
                Children =
                {
                    new TextBlock { Text = "Timeline", Classes = { "chrome-meta" }, VerticalAlignment = VerticalAlignment.Center },
                    timelineBox,
                },
            };

            // Visibility and enablement are bound separately, so the layer selector can be shown
            // but greyed out when HasResultsLevels is true and IsResultsLevelFilterEnabled is
            // false. If the LevelSelector lookup finds nothing or finds a non-template, the
            // as-cast leaves ContentTemplate null.
            var layerFilter = new StackPanel
            {
                [Grid.ColumnProperty] = 3,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("HasResultsLevels"),
                [!InputElement.IsEnabledProperty] = new Binding("IsResultsLevelFilterEnabled"),
                Children =
                {
                    new TextBlock { Text = "Layer", Classes = { "chrome-meta" }, VerticalAlignment = VerticalAlignment.Center },
                    new ContentControl
                    {
                        [!ContentControl.ContentProperty] = new Binding("ResultsLevels"),
                        ContentTemplate = FindStaticResource("LevelSelector") as IDataTemplate,
                    },
                },
            };

            // Unlike the other filters, the reader picker sits directly in column 4 with no label.
            // It has a MinWidth instead of a fixed width, so its header summary can grow.
            var readerPicker = new EntityPickerControl
            {
                [Grid.ColumnProperty] = 4,
                MinWidth = 170,
                Mode = EntityPickerMode.Multiple,
                [!EntityPickerControl.HeaderProperty] = new Binding("ReaderPickerSummary"),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("HasReaderChoice"),
                [!EntityPickerControl.ItemsSourceProperty] = new Binding("ResultsReaderChoices"),
                [!ToolTip.TipProperty] = new Binding("ReaderPickerTooltip"),
            };

            // Occupies the star column, so the warning gets whatever width the filters leave. It
            // is shown only while IsViewingNoGroupFeedback is true.
            var unassignedWarning = new StackPanel
            {
                [Grid.ColumnProperty] = 5,
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("IsViewingNoGroupFeedback"),
                Children =
                {
                    new PhosphorIcon
                    {
                        // The icon comes from the IconWarning resource through a dynamic resource,
                        // so it updates if that resource changes, for example on a theme switch.
                        [!PhosphorIcon.IconProperty] = new DynamicResourceExtension("IconWarning"),
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "these responses are not assigned to a group",
                        Classes = { "chrome-meta" },
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            };

            // The Name matches the key that InitializeComponent registers in the name scope. The
            // band spans both outer columns and draws only a bottom border.
            var band = new Border
            {
                Name = "PartHeaderBand",
                [Grid.RowProperty] = 0,
                [Grid.ColumnSpanProperty] = 2,
                [!Border.BackgroundProperty] = new DynamicResourceExtension("ChromeBackgroundBrush"),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("ChromeBorderBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,*"),
                    ColumnSpacing = 10,
                    Children =
                    {
                        storyFilter,
                        groupFilter,
                        timelineFilter,
                        layerFilter,
                        readerPicker,
                        unassignedWarning,
                    },
                },
            };

            // Padding is applied only when a ChromeBandPadding resource exists and is a Thickness.
            // Otherwise the band keeps zero padding.
            if (FindStaticResource("ChromeBandPadding") is Thickness bandPadding)
                band.Padding = bandPadding;

            return band;
        }

        /// <summary>
        /// The item template is typed to IBetaReadingPage, so every entry in Pages is expected to
        /// implement that interface. The rail's width comes from the 130-pixel item style.
        /// </summary>
        private ListBox BuildPageRail()
        {
            // AlwaysSelected keeps one page selected whenever Pages is not empty. With the two-way
            // binding, this pushes a page back into ActivePage, so the page host normally has
            // content to show.
            return new ListBox
            {
                Name = "PageRail",
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 0,
                Classes = { "section-rail", "results-page-rail" },
                [!ItemsControl.ItemsSourceProperty] = new Binding("Pages"),
                [!SelectingItemsControl.SelectedItemProperty] = new Binding("ActivePage") { Mode = BindingMode.TwoWay },
                SelectionMode = SelectionMode.AlwaysSelected,
                Padding = new Thickness(0, 8, 0, 8),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                ItemTemplate = new FuncDataTemplate<IBetaReadingPage>((_, _) => BuildPageRailItem()),
            };
        }

        /// <summary>
        /// Shown only while HasFeedbackInScope is false; it shares the content cell with
        /// PartResultsContent, which has the opposite binding.
        /// </summary>
        private StackPanel BuildNoResultsState()
        {
            // The "!HasFeedbackInScope" path uses the binding negation operator, so this panel's
            // visibility is always the inverse of PartResultsContent's.
            return new StackPanel
            {
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 1,
                [!Visual.IsVisibleProperty] = new Binding("!HasFeedbackInScope"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10,
                MaxWidth = 440,
                Children =
                {
                    new TextBlock
                    {
                        // The diagnostic text below is bound to ResultsScopeDiagnostic, the same
                        // property the no-readers panel shows, so both empty states explain the
                        // current scope in the same words.
                        Classes = { "header-section" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 0, 0, 4),
                        Text = "NO RESULTS YET",
                    },
                    new TextBlock
                    {
                        Classes = { "chrome-meta" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("ResultsScopeDiagnostic"),
                    },
                    new TextBlock
                    {
                        Classes = { "explainer" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        Text = "Import reader packages in Feedback Groups and file them into this group, or widen the filters above.",
                    },
                },
            };
        }

        private Grid BuildResultsContent()
        {
            // The no-readers panel and the page host bind to AreAllReadersHidden and its
            // negation. Both sit in one grid cell, so the two flags are expected to be
            // opposites; if both were true, the message and the page would overlap.
            var noReadersState = new StackPanel
            {
                [!Visual.IsVisibleProperty] = new Binding("AreAllReadersHidden"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 6,
                MaxWidth = 420,
                Children =
                {
                    new TextBlock
                    {
                        // This heading reuses the header-section class, so it looks the same as
                        // the NO RESULTS YET heading.
                        Classes = { "header-section" },
                        Text = "NO READERS SELECTED",
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("ResultsScopeDiagnostic"),
                        Classes = { "chrome-meta" },
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Check readers in the Readers picker above to show their charts and comments.",
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        FontSize = 12,
                        [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("ChromeTextSecondaryBrush"),
                    },
                },
            };

            // The host picks a template by the runtime type of ActivePage. A page ViewModel type
            // with no matching entry below gets no template of its own here.
            var pageHost = new ContentControl
            {
                [!ContentControl.ContentProperty] = new Binding("ActivePage"),
                [!Visual.IsVisibleProperty] = new Binding("!AreAllReadersHidden"),
            };
            // DataTemplates are checked in the order they are added, and the first one whose type
            // matches wins. FuncDataTemplate<T> also matches subclasses of T, so if one page
            // ViewModel derived from another, the base type's entry would have to come after it.
            pageHost.DataTemplates.Add(new FuncDataTemplate<BetaRetentionReadingVm>((_, _) => BuildRetentionReadingPage()));
            // Metrics pages are built by BuildMetricsPage, which is a separate builder from the
            // deferred MetricsOverviewMeter row resource.
            pageHost.DataTemplates.Add(new FuncDataTemplate<BetaMetricsPageVm>((_, _) => BuildMetricsPage()));
            pageHost.DataTemplates.Add(new FuncDataTemplate<BetaKeyPointsPageVm>((_, _) => BuildKeyPointsPage()));
            // Comments pages are built here. The comment-group and comment-tree styles above are
            // the ones that apply inside them.
            pageHost.DataTemplates.Add(new FuncDataTemplate<BetaCommentsPageVm>((_, _) => BuildCommentsPage()));

            // Shown only while SnapshotPeekIsOpen is true. Its fixed ContentTemplate is typed to
            // BetaSnapshotPeekVm, and its content is whatever SnapshotPeek holds.
            var snapshotPeek = new ContentControl
            {
                [!Visual.IsVisibleProperty] = new Binding("SnapshotPeekIsOpen"),
                [!ContentControl.ContentProperty] = new Binding("SnapshotPeek"),
                ContentTemplate = new FuncDataTemplate<BetaSnapshotPeekVm>((_, _) => BuildSnapshotPeek()),
            };

            // Three layers share the cell at row 1, column 1. This grid shows only when HasFeedbackInScope
            // is true, and the no-results panel only when it is false, so exactly one of them is
            // visible. Inside, the page area is shown when SnapshotPeekIsOpen is false and the
            // snapshot preview when it is true, so the preview replaces the pages rather than
            // overlaying them.
            return new Grid
            {
                Name = "PartResultsContent",
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 1,
                [!Visual.IsVisibleProperty] = new Binding("HasFeedbackInScope"),
                Children =
                {
                    new Grid
                    {
                        // The margin applies only to the page area. The snapshot preview sits
                        // outside this inner grid and fills the cell without an inset.
                        Margin = new Thickness(14, 10, 14, 14),
                        [!Visual.IsVisibleProperty] = new Binding("!SnapshotPeekIsOpen"),
                        Children =
                        {
                            noReadersState,
                            pageHost,
                        },
                    },
                    snapshotPeek,
                },
            };
        }

        /// <summary>
        /// Searches through this view first, which can reach the resources added in
        /// InitializeComponent such as LevelSelector. It then falls back to the application's
        /// resources. It returns null when neither has the key, so callers either pattern-match or
        /// use as.
        /// </summary>
        private object? FindStaticResource(string key)
        {
            // TryFindResource also resolves deferred entries, so a hit here on a key added with
            // AddDeferred runs its factory.
            if (this.TryFindResource(key, out var value))
                return value;
            // The null-conditional yields null when Application.Current is null, just as it does
            // when the key is missing.
            return Application.Current?.FindResource(key);
        }
    }
}
