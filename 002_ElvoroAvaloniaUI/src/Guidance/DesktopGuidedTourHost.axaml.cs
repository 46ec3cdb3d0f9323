/*
 * Builds the whole guided-tour overlay in code: a modal topic picker and a floating step card that
 * sit in one grid cell, plus the local styles that give both their look. InitializeComponent first
 * adds the styles, then builds the two views, then registers the search box in a fresh name scope.
 * Every label, list and button is bound to properties and commands on the inherited DataContext. A
 * few flags decide which parts show: IsOpen, IsBrowsingTopics, IsShowingTrackedChecks and
 * IsSearching. The picker and the card use the same CurrentChapter and CurrentStep paths, so both
 * show the same step text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.VisualCore.Guidance;

namespace Elvoro.AvaloniaUI.Guidance;

public sealed partial class DesktopGuidedTourHost : UserControl
{
    /// <summary>
    /// Assigned only inside BuildSearchBox, so it stays null until the topic picker has been built.
    /// InitializeComponent relies on that having happened before it registers the box by name.
    /// </summary>
    private TextBox GuideSearchBox = null!;

    /// <summary>
    /// The whole control is bound to IsOpen, so the overlay hides as one piece. The picker is added
    /// before the step card, and both fill the same grid cell; their inverse IsBrowsingTopics
    /// bindings keep them from overlapping. Registration must come after Content is built, because
    /// building the picker is what assigns GuideSearchBox. Registering earlier would store null
    /// under that name. Complete is called last, after the name scope is attached to this control,
    /// and it closes the scope to further registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this[!IsVisibleProperty] = new Binding("IsOpen");
        AddGuideStyles();

        Content = new Grid
        {
            Children =
            {
                BuildTopicPicker(),
                BuildStepCard(),
            }
        };

        nameScope.Register("GuideSearchBox", GuideSearchBox);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The styles are added to this control's own Styles, so they reach only this control and its
    /// descendants. Colours and fonts come through DynamicResourceExtension, so a theme or resource
    /// change restyles the overlay without a rebuild. Order matters for the selection dot: the
    /// selected-state style is added after the base dot style, so it takes precedence for selected
    /// items.
    /// </summary>
    private void AddGuideStyles()
    {
        // Shared by the picker's inner card and the floating step card. It gives a themed
        // background and stroke, a 1-pixel border, 12-pixel corners and a drop shadow parsed from
        // a box-shadow string.
        Styles.Add(new Style(x => x.OfType<Border>().Class("guide-card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ApplicationPageBackgroundThemeBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("CardStrokeColorDefaultBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 10 32 0 #60000000")),
            }
        });

        // Small caps-style label used above titles, 11 point, semibold and accent coloured, for
        // the chapter name and fixed captions.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("guide-eyebrow"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ApplicationFontFamily")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentTextFillColorPrimaryBrush")),
            }
        });

        // Titles wrap instead of clipping, because the step card is only 430 wide and step titles
        // come from data.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("guide-title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ApplicationFontFamily")),
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
            }
        });

        // Selectors.Or lets one style cover both plain and selectable body text, so read-only copy
        // and selectable step text get the same font, size, 21-pixel line height and colour.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<TextBlock>().Class("guide-body"),
            x.OfType<SelectableTextBlock>().Class("guide-body")))
        {
            // TextBlock properties are valid here for SelectableTextBlock too, because
            // SelectableTextBlock derives from TextBlock.
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ApplicationFontFamily")),
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.LineHeightProperty, 21d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")),
            }
        });

        // Only the selectable variant has selection brushes. This second style adds
        // accent-coloured selection to it without touching plain TextBlocks that share the
        // guide-body class.
        Styles.Add(new Style(x => x.OfType<SelectableTextBlock>().Class("guide-body"))
        {
            Setters =
            {
                new Setter(SelectableTextBlock.SelectionBrushProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
                new Setter(SelectableTextBlock.SelectionForegroundBrushProperty, new DynamicResourceExtension("TextOnAccentFillColorPrimaryBrush")),
            }
        });

        // Secondary caption style, used for the progress line in the footer and the IN THE APP
        // label.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("guide-meta"))
        {
            Setters =
            {
                new Setter(TextBlock.FontFamilyProperty, new DynamicResourceExtension("ApplicationFontFamily")),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")),
            }
        });

        // Marks the main action in a row, such as Take me there and Next, with the accent fill and
        // matching text colour. Background and Foreground are TemplatedControl properties, which
        // Button inherits.
        Styles.Add(new Style(x => x.OfType<Button>().Class("guide-primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextOnAccentFillColorPrimaryBrush")),
            }
        });

        // Reaches into the template of each ListBoxItem inside a guide-topic-list ListBox and
        // hides a Rectangle named SelectionIndicator. It has an effect only if the active item
        // template contains such a rectangle. ListBoxes without the class keep their usual
        // indicator.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("guide-topic-list")
            .Descendant().OfType<ListBoxItem>()
            .Template().OfType<Rectangle>().Name("SelectionIndicator"))
        {
            Setters =
            {
                new Setter(IsVisibleProperty, false),
            }
        });

        // The dot starts at opacity 0 rather than hidden, so it still takes its 6 by 6 space in
        // layout and item text does not shift sideways when selection moves. It is pinned top-left
        // with a small inset.
        Styles.Add(new Style(x => x.OfType<Ellipse>().Class("guide-selection-dot"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 6d),
                new Setter(Layoutable.HeightProperty, 6d),
                new Setter(Shape.FillProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top),
                new Setter(Layoutable.MarginProperty, new Thickness(4, 3, 0, 0)),
                new Setter(OpacityProperty, 0d),
            }
        });

        // The ":selected" entry matches the pseudo-class, so only the selected item's dot turns
        // fully opaque. The path goes from the item's template PART_ContentPresenter into the item
        // content. It therefore matches only dots that an item template places inside that
        // presenter.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("guide-topic-list")
            .Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter")
            .Descendant().OfType<Ellipse>().Class("guide-selection-dot"))
        {
            Setters =
            {
                new Setter(OpacityProperty, 1d),
            }
        });
    }

    /// <summary>
    /// This is the modal topic picker. It is shown while IsBrowsingTopics is true, and the step
    /// card is shown on the inverse binding, so exactly one of the two is visible at a time. The
    /// outer border fills the overlay with the scrim brush. The card inside is fixed at 840 by 570
    /// and centred.
    /// </summary>
    private Border BuildTopicPicker()
    {
        // The outer border has no size of its own, so it stretches over the whole host and the
        // scrim covers everything behind the card. In the four-row grid, the header has no
        // Grid.Row and so sits in row 0. The catalogue and the topic browser share row 2, and only
        // one of them is visible for a given IsShowingTrackedChecks value.
        return new Border
        {
            [!IsVisibleProperty] = new Binding("IsBrowsingTopics"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("ChromeScrimBrush"),
            Child = new Border
            {
                Classes = { "guide-card" },
                Width = 840,
                MaxWidth = 840,
                Height = 570,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(24),
                Child = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                    Children =
                    {
                        BuildPickerHeader(),
                        BuildSearchBox(),
                        BuildTrackedChecksView(),
                        BuildTopicBrowser(),
                        BuildPickerFooter(),
                    }
                }
            }
        };
    }

    /// <summary>
    /// The two titles swap on IsShowingTrackedChecks through the "!" negation in the binding path,
    /// so exactly one title shows for either value. The Close button gets an automation name
    /// because its visible text alone does not say what it closes.
    /// </summary>
    private Grid BuildPickerHeader()
    {
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            // Fixed text; only the title beneath it changes with the view.
                            Classes = { "guide-eyebrow" },
                            Text = "PRODUCT GUIDE",
                        },
                        new TextBlock
                        {
                            Classes = { "guide-title" },
                            [!IsVisibleProperty] = new Binding("!IsShowingTrackedChecks"),
                            Text = "Pick a part of Elvoro",
                        },
                        new TextBlock
                        {
                            Classes = { "guide-title" },
                            [!IsVisibleProperty] = new Binding("IsShowingTrackedChecks"),
                            Text = "What Elvoro tracks",
                        },
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Content = "Close",
                    [!Button.CommandProperty] = new Binding("CloseCommand"),
                    [AutomationProperties.NameProperty] = "Close product guide",
                },
            }
        };
    }

    /// <summary>
    /// Builds the box and stores it in the GuideSearchBox field before returning it. That side
    /// effect is what lets InitializeComponent register the same instance by name.
    /// </summary>
    private TextBox BuildSearchBox()
    {
        // SearchText is bound TwoWay, so typing writes back to the view model and the view model
        // can also clear or set the text. The clear button sits inside the box and is visible only
        // while IsSearching. The whole box hides while the catalogue is shown.
        GuideSearchBox = new TextBox
        {
            [Grid.RowProperty] = 1,
            Name = "GuideSearchBox",
            Margin = new Thickness(0, 18, 0, 0),
            [!IsVisibleProperty] = new Binding("!IsShowingTrackedChecks"),
            [!TextBox.TextProperty] = new Binding("SearchText") { Mode = BindingMode.TwoWay },
            PlaceholderText = "Search the guide…",
            [AutomationProperties.NameProperty] = "Search the guide",
            InnerRightContent = new Button
            {
                [!Button.CommandProperty] = new Binding("ClearSearchCommand"),
                [!IsVisibleProperty] = new Binding("IsSearching"),
                Padding = new Thickness(4, 0, 4, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                [ToolTip.TipProperty] = "Clear search",
                [AutomationProperties.NameProperty] = "Clear guide search",
                Content = new PhosphorIcon
                {
                    [!PhosphorIcon.IconProperty] = new DynamicResourceExtension("IconDismiss"),
                },
            },
        };

        // If Application.Current is null, the "?." gives null, "== true" fails, and the box keeps
        // its default font size. The resource must be a double to match the pattern; for example,
        // a value stored as an int would be ignored.
        if (Application.Current?.TryFindResource("BodyFontSize", out var bodyFontSize) == true
            && bodyFontSize is double fontSize)
        {
            // This is a local value read once at build time. It outranks style setters and will
            // not follow later changes to BodyFontSize.
            GuideSearchBox.FontSize = fontSize;
        }

        // The same instance held in the field, not a copy.
        return GuideSearchBox;
    }

    /// <summary>
    /// The catalogue view replaces the topic browser in the same grid row. Its only way back in
    /// this view is BackToTopicBrowserCommand, because the footer with the tour buttons is hidden while
    /// the catalogue shows.
    /// </summary>
    private ScrollViewer BuildTrackedChecksView()
    {
        // It uses the same 0,16,0,18 margin as the topic browser, so content stays in place when
        // the two swap in row 2. Each TrackedCheckFamilyVm item is rendered by
        // BuildTrackedCheckFamilyItem. The template ignores its arguments, and the item reaches
        // the control as its DataContext.
        return new ScrollViewer
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(0, 16, 0, 18),
            [!IsVisibleProperty] = new Binding("IsShowingTrackedChecks"),
            Content = new StackPanel
            {
                Spacing = 16,
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new Button
                    {
                        // Left-aligned so it reads as navigation rather than a primary action.
                        Content = "‹ Back to topics",
                        [!Button.CommandProperty] = new Binding("BackToTopicBrowserCommand"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        [AutomationProperties.NameProperty] = "Back to guide topics",
                    },
                    new TextBlock
                    {
                        Classes = { "guide-body" },
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Every check Elvoro runs over your project, grouped by family. Severity is honest: critical is a likely real defect, caution is worth checking, informational is just a nudge.",
                    },
                    new ItemsControl
                    {
                        [!ItemsControl.ItemsSourceProperty] = new Binding("TrackedCheckFamilies"),
                        ItemTemplate = new FuncDataTemplate<TrackedCheckFamilyVm>((_, _) => BuildTrackedCheckFamilyItem()),
                    },
                }
            }
        };
    }

    /// <summary>
    /// Column widths of 170 and 190 hold the chapter list and the step list, and the star column
    /// holds the step preview. While IsSearching, both lists hide. The search results list and the
    /// empty-state text each span the first two columns and take their place. The preview column
    /// stays visible in both modes because it has no search binding.
    /// </summary>
    private Grid BuildTopicBrowser()
    {
        return new Grid
        {
            [Grid.RowProperty] = 2,
            ColumnDefinitions = new ColumnDefinitions("170,190,*"),
            Margin = new Thickness(0, 16, 0, 18),
            [!IsVisibleProperty] = new Binding("!IsShowingTrackedChecks"),
            Children =
            {
                new ListBox
                {
                    // Selection is TwoWay, so clicking a chapter writes SelectedChapter. The step
                    // list's items come from CurrentChapter.Steps, so that list refills whenever
                    // CurrentChapter changes. A FuncDataTemplate<T> matches only items of type T,
                    // and its lambda builds a fresh control per item.
                    Classes = { "guide-topic-list" },
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Chapters"),
                    [!IsVisibleProperty] = new Binding("!IsSearching"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedChapter") { Mode = BindingMode.TwoWay },
                    ItemTemplate = new FuncDataTemplate<GuidedTourChapter>((_, _) => BuildChapterItem()),
                },
                new ListBox
                {
                    Classes = { "guide-topic-list" },
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(12, 0, 12, 0),
                    [!IsVisibleProperty] = new Binding("!IsSearching"),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("CurrentChapter.Steps"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedStep") { Mode = BindingMode.TwoWay },
                    ItemTemplate = new FuncDataTemplate<GuidedTourStep>((_, _) => BuildStepItem()),
                },
                new ListBox
                {
                    Classes = { "guide-topic-list" },
                    [Grid.ColumnSpanProperty] = 2,
                    Margin = new Thickness(0, 0, 12, 0),
                    [!IsVisibleProperty] = new Binding("IsSearching"),
                    [!ItemsControl.ItemsSourceProperty] = new Binding("SearchResults"),
                    [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedSearchResult") { Mode = BindingMode.TwoWay },
                    [AutomationProperties.NameProperty] = "Guide search results",
                    ItemTemplate = new FuncDataTemplate<GuideSearchMatch>((_, _) => BuildSearchMatchItem()),
                },
                new TextBlock
                {
                    [Grid.ColumnSpanProperty] = 2,
                    Classes = { "empty-state" },
                    Margin = new Thickness(4, 6, 4, 6),
                    TextWrapping = TextWrapping.Wrap,
                    [!IsVisibleProperty] = new Binding("HasNoSearchResults"),
                    Text = "Nothing in the guide matches that yet.",
                },
                new ScrollViewer
                {
                    [Grid.ColumnProperty] = 2,
                    Content = new StackPanel
                    {
                        Spacing = 12,
                        Margin = new Thickness(8, 0, 8, 4),
                        Children =
                        {
                            new TextBlock
                            {
                                // The preview repeats the step card's body with the same
                                // CurrentStep bindings, so both views show identical text for a
                                // step. The preview's eyebrow shows the chapter title, while the
                                // card also shows progress. The catalogue button below appears
                                // only when IsTrackedChecksStep is true.
                                Classes = { "guide-eyebrow" },
                                [!TextBlock.TextProperty] = new Binding("CurrentChapter.Title"),
                            },
                            new TextBlock
                            {
                                Classes = { "guide-title" },
                                [!TextBlock.TextProperty] = new Binding("CurrentStep.Title"),
                            },
                            new SelectableTextBlock
                            {
                                Classes = { "guide-body" },
                                [!TextBlock.TextProperty] = new Binding("CurrentStep.Capability"),
                            },
                            BuildInAppCard(),
                            new SelectableTextBlock
                            {
                                Classes = { "guide-body" },
                                [!TextBlock.TextProperty] = new Binding("CurrentStep.Evidence"),
                            },
                            new Button
                            {
                                Content = "See every check Elvoro tracks",
                                [!Button.CommandProperty] = new Binding("ShowTrackedChecksCommand"),
                                [!IsVisibleProperty] = new Binding("IsTrackedChecksStep"),
                                HorizontalAlignment = HorizontalAlignment.Left,
                                [ToolTip.TipProperty] = "Every Review and Explore check, grouped by family. The same catalog as the Details page.",
                                [AutomationProperties.NameProperty] = "Show every check Elvoro tracks",
                            },
                        }
                    }
                },
            }
        };
    }

    /// <summary>
    /// The Auto,*,Auto columns put the progress text at the left and the primary Take me there
    /// button at the right. Start the full tour sits in the star column, right-aligned with a
    /// 10-pixel gap, so it lands beside the primary button. Grid.Column, not the order children are
    /// added, sets this layout. The footer hides while the catalogue shows.
    /// </summary>
    private Grid BuildPickerFooter()
    {
        return new Grid
        {
            [Grid.RowProperty] = 3,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            [!IsVisibleProperty] = new Binding("!IsShowingTrackedChecks"),
            Children =
            {
                new TextBlock
                {
                    // Built from inline runs, so only the two numbers are bound and the
                    // surrounding words stay fixed text.
                    Classes = { "guide-meta" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Inlines = new InlineCollection
                    {
                        new Run("Topic "),
                        new Run { [!Run.TextProperty] = new Binding("ProgressPosition") },
                        " ",
                        new Run(" of "),
                        new Run { [!Run.TextProperty] = new Binding("ProgressTotal") },
                    },
                },
                new Button
                {
                    [Grid.ColumnProperty] = 2,
                    Classes = { "guide-primary" },
                    Content = "Take me there",
                    [!Button.CommandProperty] = new Binding("ShowCurrentStepCommand"),
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 10, 0),
                    Content = "Start the full tour",
                    [!Button.CommandProperty] = new Binding("StartTourCommand"),
                },
            }
        };
    }

    /// <summary>
    /// This is the floating card shown while the picker is closed. Its horizontal alignment is
    /// bound to CardAlignment, so the view model can move it to either side, away from
    /// the feature a step points at. It is anchored to the bottom with an 18 margin, 430 wide, and
    /// capped at 560 high. The middle row is star-sized and scrolls, so long step text does not
    /// push the navigation row out of the card.
    /// </summary>
    private Border BuildStepCard()
    {
        // The header and navigation rows are Auto, so they always take their full height. Only the
        // star-sized middle row gives way when MaxHeight 560 is reached.
        return new Border
        {
            Classes = { "guide-card" },
            [!IsVisibleProperty] = new Binding("!IsBrowsingTopics"),
            [!HorizontalAlignmentProperty] = new Binding("CardAlignment"),
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 430,
            MaxHeight = 560,
            Margin = new Thickness(18),
            Padding = new Thickness(18),
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Grid
                    {
                        // The eyebrow takes whatever width the two header buttons leave.
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        Children =
                        {
                            new TextBlock
                            {
                                // Combines the chapter title with the step position and total in
                                // one line of runs. Each part updates on its own binding.
                                Classes = { "guide-eyebrow" },
                                Inlines = new InlineCollection
                                {
                                    new Run { [!Run.TextProperty] = new Binding("CurrentChapter.Title") },
                                    new Run(" · "),
                                    " ",
                                    new Run { [!Run.TextProperty] = new Binding("ProgressPosition") },
                                    new Run(" of "),
                                    " ",
                                    new Run { [!Run.TextProperty] = new Binding("ProgressTotal") },
                                },
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Button
                                    {
                                        // The card and the picker are switched only through
                                        // IsBrowsingTopics, which both bind to. This button only
                                        // invokes BrowseTopicsCommand.
                                        Content = "All topics",
                                        [!Button.CommandProperty] = new Binding("BrowseTopicsCommand"),
                                    },
                                    new Button
                                    {
                                        Content = "Close",
                                        [!Button.CommandProperty] = new Binding("CloseCommand"),
                                    },
                                }
                            },
                        }
                    },
                    new ScrollViewer
                    {
                        [Grid.RowProperty] = 1,
                        Margin = new Thickness(0, 14, 0, 16),
                        Content = new StackPanel
                        {
                            Spacing = 11,
                            Children =
                            {
                                new TextBlock
                                {
                                    // Same content order and bindings as the picker preview:
                                    // title, capability, the in-app card, then evidence.
                                    Classes = { "guide-title" },
                                    [!TextBlock.TextProperty] = new Binding("CurrentStep.Title"),
                                },
                                new SelectableTextBlock
                                {
                                    Classes = { "guide-body" },
                                    [!TextBlock.TextProperty] = new Binding("CurrentStep.Capability"),
                                },
                                BuildInAppCard(),
                                new SelectableTextBlock
                                {
                                    Classes = { "guide-body" },
                                    [!TextBlock.TextProperty] = new Binding("CurrentStep.Evidence"),
                                },
                            }
                        }
                    },
                    new Grid
                    {
                        [Grid.RowProperty] = 2,
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Button
                            {
                                // The leftmost button's caption and command both come from the
                                // view model: it moves the card to the other side.
                                [!ContentControl.ContentProperty] = new Binding("MoveCardLabel"),
                                [!Button.CommandProperty] = new Binding("MoveCardCommand"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 1,
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Margin = new Thickness(0, 0, 8, 0),
                                Content = "Previous",
                                [!Button.CommandProperty] = new Binding("MovePreviousCommand"),
                            },
                            new Button
                            {
                                [Grid.ColumnProperty] = 2,
                                Classes = { "guide-primary" },
                                Content = "Next",
                                [!Button.CommandProperty] = new Binding("MoveNextCommand"),
                            },
                        }
                    },
                }
            }
        };
    }

    /// <summary>
    /// This is static and returns a new border on each call, because one control instance cannot
    /// have two parents. The picker preview and the step card each get their own copy, both bound
    /// to CurrentStep.TryThis through the inherited DataContext.
    /// </summary>
    private static Border BuildInAppCard()
    {
        // Its bindings resolve against whichever DataContext it inherits where it is placed. A
        // parent whose context lacks CurrentStep leaves the text empty.
        return new Border
        {
            [!Border.BackgroundProperty] = new DynamicResourceExtension("CardBackgroundFillColorDefaultBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new TextBlock
                    {
                        // Fixed caption; only the TryThis text under it is bound.
                        Classes = { "guide-meta" },
                        Text = "IN THE APP",
                    },
                    new SelectableTextBlock
                    {
                        Classes = { "guide-body" },
                        [!TextBlock.TextProperty] = new Binding("CurrentStep.TryThis"),
                    },
                }
            }
        };
    }
}
