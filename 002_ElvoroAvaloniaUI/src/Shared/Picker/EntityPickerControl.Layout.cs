/*
 * Builds the entity picker's whole visual tree in code, along with the styles that dress it. A
 * trigger button shows the selected entity's icon or image and a label, and it opens a flyout. An
 * inline host takes the button's place when IsInlinePresentation is true. Inside the flyout,
 * view-model flags such as IsSingle, IsMultiple, HasSectionGroups, IsFlatSingleGroup and
 * ShowActiveSectionOnly decide which of several lists is visible; each list gets its rows from a
 * row builder method and is wired to click or invoke handlers. Bindings made by FromRoot and
 * FromSelectedEntity read the control itself, while bare ReflectionBindings follow the
 * DataContext. The selector helpers feed the style builders, whose rules expect rows to carry the
 * entity-row class and the SelectedClass or HighlightClass markers.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Hierarchy;

namespace Elvoro.AvaloniaUI.Shared.Picker;

public partial class EntityPickerControl : UserControl
{
    /// <summary>
    /// Every setter that uses this gets a dynamic resource reference rather than a value copied
    /// once. Brushes named by key, such as TextFillColorPrimaryBrush, therefore follow theme
    /// changes while the flyout is open.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// The binding is sourced from the control itself, not the DataContext. That lets the template
    /// read the control's own styled properties while other bindings follow the view model.
    /// </summary>
    private ReflectionBinding FromRoot(string path) => new ReflectionBinding(path) { Source = this };

    /// <summary>
    /// One member of the selected entity, read through <see cref="IPickerEntity"/>: its icon
    /// members are default or explicitly implemented interface members, which a reflection path
    /// can't see. With no entity selected the target keeps its default.
    /// </summary>
    private ReflectionBinding FromSelectedEntity(Func<IPickerEntity, object?> read) =>
        new ReflectionBinding(SelectedItemProperty.Name)
        {
            Source = this,
            Converter = new FuncValueConverter<object?, object?>(item =>
                item is IPickerEntity entity ? read(entity) : AvaloniaProperty.UnsetValue)
        };

    /// <summary>
    /// The selector helpers accept a null starting selector so each Style lambda can pass its root
    /// argument straight through.
    /// </summary>
    private static Selector EntityButton(Selector? x) => x.OfType<Button>().Class("entity-row");

    /// <summary>
    /// Uses the same entity-row class as EntityButton, so a row builder marks either kind of row
    /// with one class. The CheckBox rules below still match only multi-selection rows, because the
    /// type is part of the selector.
    /// </summary>
    private static Selector EntityCheckBox(Selector? x) => x.OfType<CheckBox>().Class("entity-row");

    /// <summary>
    /// Steps into the control's template and matches only the presenter named
    /// PART_ContentPresenter. The parameter is not nullable because every call chains this onto a
    /// type selector.
    /// </summary>
    private static Selector PartPresenter(Selector x) => x.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// Matches every ContentPresenter in the template, named or not. In a template with more than
    /// one presenter, each of them receives the setters.
    /// </summary>
    private static Selector Presenter(Selector x) => x.Template().OfType<ContentPresenter>();

    /// <summary>
    /// Only expanders that carry the section class are affected, and within them only the
    /// ToggleButton named ExpanderHeader. Other expanders keep the theme's header look.
    /// </summary>
    private static Selector ExpanderHeader(Selector? x) => x.OfType<Expander>().Class("section").Template().OfType<ToggleButton>().Name("ExpanderHeader");

    /// <summary>
    /// Matches the item containers of FlatSingleRowsList and FlatMultiRowsList, the two lists given
    /// the flat-rows class. Descendant rather than child lets the match reach through the ListBox's
    /// own template.
    /// </summary>
    private static Selector FlatRowItem(Selector? x) => x.OfType<ListBox>().Class("flat-rows").Descendant().OfType<ListBoxItem>();

    /// <summary>
    /// Only the section rail ListBox carries the picker-sections class, so this selector reaches
    /// its tiles and nothing else.
    /// </summary>
    private static Selector SectionItem(Selector? x) => x.OfType<ListBox>().Class("picker-sections").Descendant().OfType<ListBoxItem>();

    /// <summary>
    /// Builds the visual tree in code with its own name scope. The names registered here must exist
    /// before Complete, so that lookups by name in the rest of the class succeed.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        NameScope.SetNameScope(this, nameScope);

        Name = "Root";
        nameScope.Register("Root", this);

        var rootGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*")
        };
        Content = rootGrid;

        var pickerButton = new Button
        {
            Name = "PickerButton",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        nameScope.Register("PickerButton", pickerButton);
        Grid.SetColumn(pickerButton, 0);
        pickerButton.Bind(MinWidthProperty, FromRoot(TriggerMinWidthProperty.Name));
        pickerButton.Classes.Add("picker-trigger");
        pickerButton.Classes.Add("filter-control");
        pickerButton.Classes.Add("tool");
        pickerButton.Classes.Add("compact-control");
        pickerButton.Bind(IsVisibleProperty, FromRoot("!" + IsInlinePresentationProperty.Name));
        rootGrid.Children.Add(pickerButton);

        var flyout = new Flyout();
        flyout.Bind(PopupFlyoutBase.PlacementProperty, FromRoot(FlyoutPlacementProperty.Name));
        flyout.FlyoutPresenterClasses.Add("entity-picker-flyout");

        var flyoutRoot = new StackPanel
        {
            Name = "FlyoutRoot",
            MaxWidth = 360d,
            MaxHeight = 420d,
            Margin = new Thickness(4d),
            Spacing = 6d
        };
        nameScope.Register("FlyoutRoot", flyoutRoot);
        flyoutRoot.Bind(MinWidthProperty, new ReflectionBinding("FlyoutMinWidth"));
        flyout.Content = flyoutRoot;

        AddFlyoutStyles(flyoutRoot.Styles);

        var showUnusedToggle = new ToggleButton
        {
            Content = "Show unused",
            HorizontalAlignment = HorizontalAlignment.Left
        };
        showUnusedToggle.Bind(IsVisibleProperty, new ReflectionBinding("HasItemAvailability"));
        showUnusedToggle.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("ShowUnused") { Mode = BindingMode.TwoWay });
        showUnusedToggle.Classes.Add("tool");
        showUnusedToggle.Classes.Add("compact-control");
        flyoutRoot.Children.Add(showUnusedToggle);

        var searchBox = new TextBox
        {
            Name = "SearchBox",
            PlaceholderText = "Filter…",
            AcceptsReturn = false
        };
        nameScope.Register("SearchBox", searchBox);
        searchBox.Classes.Add("filter-control");
        searchBox.Classes.Add("tool");
        searchBox.Classes.Add("compact-control");
        searchBox.Bind(IsVisibleProperty, new ReflectionBinding("IsSearchVisible"));
        searchBox.Bind(TextBox.TextProperty, new ReflectionBinding("SearchText") { Mode = BindingMode.TwoWay });
        flyoutRoot.Children.Add(searchBox);

        var multipleActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
        multipleActions.Bind(IsVisibleProperty, new ReflectionBinding("IsMultiple"));
        flyoutRoot.Children.Add(multipleActions);

        var bulkActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };
        bulkActions.Bind(IsVisibleProperty, new ReflectionBinding("ShowBulkSelectionActions"));
        multipleActions.Children.Add(bulkActions);

        var checkAllButton = new Button { Content = "All" };
        checkAllButton.Click += OnCheckAllClick;
        checkAllButton.Classes.Add("tool");
        checkAllButton.Classes.Add("compact-control");
        bulkActions.Children.Add(checkAllButton);

        var checkNoneButton = new Button { Content = "None" };
        checkNoneButton.Click += OnCheckNoneClick;
        checkNoneButton.Classes.Add("tool");
        checkNoneButton.Classes.Add("compact-control");
        bulkActions.Children.Add(checkNoneButton);

        var sectionRailBorder = new Border
        {
            BorderThickness = new Thickness(0d, 0d, 0d, 1d),
            Padding = new Thickness(0d, 0d, 0d, 4d)
        };
        sectionRailBorder.Bind(IsVisibleProperty, new ReflectionBinding("ShowSectionRail"));
        sectionRailBorder.Bind(Border.BorderBrushProperty, sectionRailBorder.GetResourceObservable("ControlStrokeColorDefaultBrush"));
        flyoutRoot.Children.Add(sectionRailBorder);

        var sectionRail = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            Padding = new Thickness(0d)
        };
        sectionRail.Classes.Add("picker-sections");
        sectionRail.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SectionGroups"));
        sectionRail.Bind(SelectingItemsControl.SelectedItemProperty, new ReflectionBinding("ActiveGroup") { Mode = BindingMode.TwoWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(sectionRail, ScrollBarVisibility.Disabled);
        AddSectionRailStyles(sectionRail.Styles);
        sectionRail.ItemsPanel = new FuncTemplate<Panel?>(CreateSectionRailItemsPanel);
        sectionRail.ItemTemplate = new FuncDataTemplate<PickerGroup>((group, _) => BuildSectionRailItem(group));
        sectionRailBorder.Child = sectionRail;

        var groupsScrollViewer = new ScrollViewer
        {
            MaxHeight = 260d,
            IsScrollChainingEnabled = true
        };
        groupsScrollViewer.Bind(IsVisibleProperty, new ReflectionBinding("!IsFlatSingleGroup"));
        flyoutRoot.Children.Add(groupsScrollViewer);

        var groupsPanel = new Panel();
        groupsScrollViewer.Content = groupsPanel;

        var singlePanel = new Panel();
        singlePanel.Bind(IsVisibleProperty, new ReflectionBinding("IsSingle"));
        groupsPanel.Children.Add(singlePanel);

        var hierarchyTree = new HierarchyTreeControl
        {
            SelectionMode = SelectionMode.Single,
            Margin = new Thickness(0d, 0d, 0d, 2d)
        };
        hierarchyTree.Bind(IsVisibleProperty, new ReflectionBinding("HasSectionGroups"));
        hierarchyTree.Bind(HierarchyTreeControl.ItemsSourceProperty, new ReflectionBinding("ActiveGroup.Children"));
        hierarchyTree.NodeInvoked += OnHierarchyNodeInvoked;
        singlePanel.Children.Add(hierarchyTree);

        var singleGroups = new ItemsControl();
        singleGroups.Bind(IsVisibleProperty, new ReflectionBinding("!HasSectionGroups"));
        singleGroups.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("FilteredGroups"));
        singleGroups.ItemTemplate = new FuncDataTemplate<PickerGroup>((group, _) => BuildSingleGroupSection(group));
        singlePanel.Children.Add(singleGroups);

        var multiplePanel = new Panel();
        multiplePanel.Bind(IsVisibleProperty, new ReflectionBinding("IsMultiple"));
        groupsPanel.Children.Add(multiplePanel);

        var activeSectionItems = new ItemsControl();
        activeSectionItems.Bind(IsVisibleProperty, new ReflectionBinding("ShowActiveSectionOnly"));
        activeSectionItems.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("ActiveGroup.Children"));
        activeSectionItems.DataTemplates.Add(new FuncDataTemplate<PickerGroup>((group, _) => BuildMultipleActiveGroup(group)));
        activeSectionItems.DataTemplates.Add(new FuncDataTemplate<ICheckablePickerEntity>((entity, _) => BuildMultipleActiveEntity(entity)));
        multiplePanel.Children.Add(activeSectionItems);

        var allSectionsFlat = new ItemsControl();
        allSectionsFlat.Bind(IsVisibleProperty, new ReflectionBinding("ShowAllSectionsFlat"));
        allSectionsFlat.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SectionGroups"));
        allSectionsFlat.ItemTemplate = new FuncDataTemplate<PickerGroup>((group, _) => BuildMultipleFlatSection(group));
        multiplePanel.Children.Add(allSectionsFlat);

        var multipleGroups = new ItemsControl();
        multipleGroups.Bind(IsVisibleProperty, new ReflectionBinding("!HasSectionGroups"));
        multipleGroups.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("FilteredGroups"));
        multipleGroups.ItemTemplate = new FuncDataTemplate<PickerGroup>((group, _) => BuildMultipleGroupSection(group));
        multiplePanel.Children.Add(multipleGroups);

        var flatPanel = new Panel();
        flatPanel.Bind(IsVisibleProperty, new ReflectionBinding("IsFlatSingleGroup"));
        flyoutRoot.Children.Add(flatPanel);

        var flatSingleRows = new ListBox
        {
            Name = "FlatSingleRowsList",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            Padding = new Thickness(0d),
            MaxHeight = 260d
        };
        nameScope.Register("FlatSingleRowsList", flatSingleRows);
        flatSingleRows.Classes.Add("flat-rows");
        flatSingleRows.Bind(IsVisibleProperty, new ReflectionBinding("IsSingle"));
        flatSingleRows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SoleGroupItems"));
        ScrollViewer.SetIsScrollChainingEnabled(flatSingleRows, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(flatSingleRows, ScrollBarVisibility.Disabled);
        flatSingleRows.ItemTemplate = new FuncDataTemplate<IPickerEntity>((entity, _) => BuildFlatSingleRow(entity));
        flatPanel.Children.Add(flatSingleRows);

        var flatMultiRows = new ListBox
        {
            Name = "FlatMultiRowsList",
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0d),
            Padding = new Thickness(0d),
            MaxHeight = 260d
        };
        nameScope.Register("FlatMultiRowsList", flatMultiRows);
        flatMultiRows.Classes.Add("flat-rows");
        flatMultiRows.Bind(IsVisibleProperty, new ReflectionBinding("IsMultiple"));
        flatMultiRows.Bind(ItemsControl.ItemsSourceProperty, new ReflectionBinding("SoleGroupItems"));
        ScrollViewer.SetIsScrollChainingEnabled(flatMultiRows, true);
        ScrollViewer.SetHorizontalScrollBarVisibility(flatMultiRows, ScrollBarVisibility.Disabled);
        flatMultiRows.ItemTemplate = new FuncDataTemplate<ICheckablePickerEntity>((entity, _) => BuildFlatMultiRow(entity));
        flatPanel.Children.Add(flatMultiRows);

        var noMatchesText = new TextBlock
        {
            Text = "No matches",
            Opacity = 0.6,
            Margin = new Thickness(4d, 2d, 4d, 2d)
        };
        noMatchesText.Bind(IsVisibleProperty, new ReflectionBinding("IsEmpty"));
        noMatchesText.Classes.Add("label-field");
        flyoutRoot.Children.Add(noMatchesText);

        var completionButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        completionButton.Bind(ContentControl.ContentProperty, new ReflectionBinding("CompletionText"));
        completionButton.Bind(IsVisibleProperty, new ReflectionBinding("CompletionText") { Converter = StringConverters.IsNotNullOrEmpty });
        completionButton.Click += OnCompletionClick;
        completionButton.Classes.Add("tool");
        completionButton.Classes.Add("compact-control");
        flyoutRoot.Children.Add(completionButton);

        pickerButton.Flyout = flyout;

        var triggerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")
        };
        pickerButton.Content = triggerGrid;

        var triggerIconPanel = new Panel
        {
            Margin = new Thickness(0d, 0d, 6d, 0d),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(triggerIconPanel, 0);
        triggerIconPanel.Bind(IsVisibleProperty, new ReflectionBinding(SelectedItemProperty.Name) { Source = this, Converter = PickerEntityHasIconConverter.Instance });
        triggerGrid.Children.Add(triggerIconPanel);

        var triggerIcon = new PhosphorIcon
        {
            Name = "TriggerIcon",
            Width = 14d,
            Height = 14d
        };
        nameScope.Register("TriggerIcon", triggerIcon);
        triggerIcon.Bind(PhosphorIcon.IconProperty, FromSelectedEntity(entity => entity.IconGlyph));
        triggerIcon.Bind(PhosphorIcon.WeightProperty, FromSelectedEntity(entity => entity.IconWeight));
        triggerIcon.Classes.Add("entity-icon");
        triggerIcon.Bind(IsVisibleProperty, FromSelectedEntity(entity => entity.IconAsset is null));
        triggerIconPanel.Children.Add(triggerIcon);

        var triggerImage = new Image
        {
            Width = 14d,
            Height = 14d,
            Stretch = Stretch.Uniform
        };
        triggerImage.Bind(IsVisibleProperty, FromSelectedEntity(entity => entity.IconAsset is not null));
        triggerImage.Bind(Image.SourceProperty, FromSelectedEntity(entity =>
            ImageAssetToImageSourceConverter.Instance.Convert(entity.IconAsset, typeof(IImage), "14", System.Globalization.CultureInfo.CurrentCulture)));
        triggerIconPanel.Children.Add(triggerImage);

        var caretSpacer = new PhosphorIcon
        {
            Opacity = 0d,
            IsHitTestVisible = false,
            Margin = new Thickness(0d, 0d, 6d, 0d)
        };
        Grid.SetColumn(caretSpacer, 1);
        caretSpacer.Bind(PhosphorIcon.IconProperty, caretSpacer.GetResourceObservable("IconCaretDown"));
        triggerGrid.Children.Add(caretSpacer);

        var labelText = new TextBlock
        {
            Name = "LabelText",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameScope.Register("LabelText", labelText);
        Grid.SetColumn(labelText, 2);
        triggerGrid.Children.Add(labelText);

        var caretIcon = new PhosphorIcon
        {
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6d, 0d, 0d, 0d)
        };
        Grid.SetColumn(caretIcon, 3);
        caretIcon.Bind(PhosphorIcon.IconProperty, caretIcon.GetResourceObservable("IconCaretDown"));
        triggerGrid.Children.Add(caretIcon);

        var inlineHost = new ContentControl
        {
            Name = "InlineHost",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        nameScope.Register("InlineHost", inlineHost);
        Grid.SetColumn(inlineHost, 0);
        inlineHost.Bind(IsVisibleProperty, FromRoot(IsInlinePresentationProperty.Name));
        rootGrid.Children.Add(inlineHost);

        nameScope.Complete();
    }

    /// <summary>
    /// These styles are attached to the flyout root, so they reach only content shown inside the
    /// popup. Styles on the control itself would not cover it, because the flyout is hosted in a
    /// separate visual tree.
    /// </summary>
    private static void AddFlyoutStyles(Styles styles)
    {
        // This is the base for every single-selection row Button. It removes the theme's button
        // chrome (a transparent background and zero border) and fixes a minimum height of 28 with
        // 6 by 4 padding. The visible fills come from the presenter rules that follow.
        styles.Add(new Style(x => EntityButton(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 4d, 6d, 4d))
            }
        });
        // The template's PART_ContentPresenter paints the row, so fill, border and corner radius
        // are set there rather than on the Button. Transitions are cleared so that moving the
        // highlight with keys changes state instantly, without a fade.
        styles.Add(new Style(x => PartPresenter(EntityButton(x)))
        {
            // The 4px corner radius set here rounds every fill that the later state rules paint,
            // since none of them sets a radius of its own.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1d)),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4d)),
                new Setter(Animatable.TransitionsProperty, null)
            }
        });
        // A selected row gets the secondary fill but keeps the transparent border from the base
        // rule. Selection alone therefore differs from highlight or focus only by the accent
        // outline.
        styles.Add(new Style(x => PartPresenter(EntityButton(x).Class(SelectedClass)))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Keyboard highlight and focus share one look: a secondary fill plus an accent border. The
        // border only shows because the base presenter style reserves a 1px transparent border, so
        // rows do not shift when it appears.
        styles.Add(new Style(x => Selectors.Or(
            PartPresenter(EntityButton(x).Class(HighlightClass)),
            PartPresenter(EntityButton(x).Class(":focus"))))
        {
            // Only this rule sets an accent BorderBrush. The hover, press and disabled rules set
            // only background and foreground, so a highlighted row that is also hovered takes the
            // hover fill and keeps this outline.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AccentFillColorDefaultBrush"))
            }
        });
        // Hover overrides the selected background for both plain and selected rows. The selected
        // variant adds specificity, so a row that is both selected and hovered still gets the
        // hover fill. Without it, the selected rule would win over plain hover.
        styles.Add(new Style(x => Selectors.Or(
            PartPresenter(EntityButton(x).Class(":pointerover")),
            PartPresenter(EntityButton(x).Class(SelectedClass).Class(":pointerover"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorTertiaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Press is declared after hover with equal specificity. A press happens while the pointer
        // is over the row, so this later rule replaces the hover fill. The selected variant
        // repeats the pattern so that a pressed selected row does not fall back to the selected
        // fill.
        styles.Add(new Style(x => Selectors.Or(
            PartPresenter(EntityButton(x).Class(":pressed")),
            PartPresenter(EntityButton(x).Class(SelectedClass).Class(":pressed"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("ControlFillColorTertiaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Disabled comes last among the Button state rules. For a disabled row it therefore wins
        // the background and foreground over selected, hover and press, leaving the row
        // transparent with dimmed text.
        styles.Add(new Style(x => Selectors.Or(
            PartPresenter(EntityButton(x).Class(":disabled")),
            PartPresenter(EntityButton(x).Class(SelectedClass).Class(":disabled"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorDisabledBrush"))
            }
        });
        // TextBlocks inside rows are coloured directly because an explicit foreground on a
        // TextBlock would not inherit the presenter's foreground. The disabled rule after this
        // repeats the colour for that state.
        styles.Add(new Style(x => EntityButton(x).Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        styles.Add(new Style(x => EntityButton(x).Class(":disabled").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorDisabledBrush"))
            }
        });

        // These are the same size and padding values as the Button base rule. Multi-selection rows
        // therefore stand exactly as tall as single-selection rows.
        styles.Add(new Style(x => EntityCheckBox(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6d, 4d, 6d, 4d))
            }
        });
        // The CheckBox template is matched both by any ContentPresenter and by the named
        // PART_ContentPresenter, so the style applies whichever presenter the active theme's
        // template exposes. Every CheckBox state rule below repeats this pair for the same reason.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(EntityCheckBox(x)),
            PartPresenter(EntityCheckBox(x))))
        {
            // This mirrors the Button base presenter: a reserved 1px transparent border, a 4px
            // radius, and transitions cleared so that state changes show at once.
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1d)),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4d)),
                new Setter(Animatable.TransitionsProperty, null)
            }
        });
        // There is no selected rule for checkboxes, because the check mark itself shows selection.
        // Highlight and focus keep the same secondary fill and accent outline used for Button
        // rows.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(EntityCheckBox(x).Class(HighlightClass)),
            PartPresenter(EntityCheckBox(x).Class(HighlightClass)),
            Presenter(EntityCheckBox(x).Class(":focus")),
            PartPresenter(EntityCheckBox(x).Class(":focus"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("AccentFillColorDefaultBrush"))
            }
        });
        // Checked rows get no fill of their own. The ":checked" variants exist so hover, press and
        // disabled still apply with matching specificity when the box is checked.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(EntityCheckBox(x).Class(":pointerover")),
            PartPresenter(EntityCheckBox(x).Class(":pointerover")),
            Presenter(EntityCheckBox(x).Class(":checked").Class(":pointerover")),
            PartPresenter(EntityCheckBox(x).Class(":checked").Class(":pointerover"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorTertiaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Declared after the hover rule for the same reason as the Button press rule: a pressed
        // box is also pointed at, and this later rule must win the fill.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(EntityCheckBox(x).Class(":pressed")),
            PartPresenter(EntityCheckBox(x).Class(":pressed")),
            Presenter(EntityCheckBox(x).Class(":checked").Class(":pressed")),
            PartPresenter(EntityCheckBox(x).Class(":checked").Class(":pressed"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("ControlFillColorTertiaryBrush")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Disabled is declared last among the CheckBox state rules. A disabled box, checked or
        // not, ends up transparent with disabled text whatever other states match.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(EntityCheckBox(x).Class(":disabled")),
            PartPresenter(EntityCheckBox(x).Class(":disabled")),
            Presenter(EntityCheckBox(x).Class(":checked").Class(":disabled")),
            PartPresenter(EntityCheckBox(x).Class(":checked").Class(":disabled"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorDisabledBrush"))
            }
        });
        // The text colour is forced primary here for the same reason as the Button rows above. The
        // disabled rule that follows overrides it.
        styles.Add(new Style(x => EntityCheckBox(x).Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Extra specificity from the :disabled class lets this rule beat the plain TextBlock rule
        // above, whatever the order of declaration.
        styles.Add(new Style(x => EntityCheckBox(x).Class(":disabled").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorDisabledBrush"))
            }
        });

        // The expander header is styled at the ToggleButton, its presenter and its TextBlocks, so
        // section headers keep the primary text colour in every theme state.
        styles.Add(new Style(x => ExpanderHeader(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // The header's presenter is coloured separately because a theme template may set its own
        // foreground on it, which the ToggleButton value would not override.
        styles.Add(new Style(x => Presenter(ExpanderHeader(x)))
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        styles.Add(new Style(x => ExpanderHeader(x).Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Unlike the row rules, the header fills are set on the ToggleButton itself, not on its
        // presenter. Hover and focus share the secondary fill.
        styles.Add(new Style(x => Selectors.Or(
            ExpanderHeader(x).Class(":pointerover"),
            ExpanderHeader(x).Class(":focus")))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Declared after the hover and focus rule, so a pressed header shows the tertiary control
        // fill rather than the hover fill.
        styles.Add(new Style(x => ExpanderHeader(x).Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Resource("ControlFillColorTertiaryBrush")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });

        // Covers icons with the entity-icon class inside the flyout. By default they take the
        // secondary text brush, a step dimmer than the row labels.
        styles.Add(new Style(x => x.OfType<PhosphorIcon>().Class("entity-icon"))
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // The authored-icon class switches the foreground to the row's IconBrush through a binding
        // resolved against the icon's DataContext. Icons without the class keep the secondary text
        // brush from the rule above.
        styles.Add(new Style(x => x.OfType<PhosphorIcon>().Class("entity-icon").Class("authored-icon"))
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, new ReflectionBinding("IconBrush"))
            }
        });
        // Each ItemsControl with this class indents its content by 20. When such lists nest, the
        // margins add up; for example, a list two levels deep sits 40 in from the left.
        styles.Add(new Style(x => x.OfType<ItemsControl>().Class("hierarchy-children"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(20d, 0d, 0d, 0d))
            }
        });
        // Flat row containers are zeroed in padding, margin, height and corner radius so the
        // entity row inside sets the size. That keeps flat rows the same height as the 28px
        // grouped rows.
        styles.Add(new Style(x => FlatRowItem(x))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d)),
                new Setter(Layoutable.MarginProperty, new Thickness(0d)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0d))
            }
        });
        // In flat lists the ListBoxItem's own selected, hover and press fills are cleared. The
        // inner entity row draws those states, so without this the states would paint twice.
        styles.Add(new Style(x => Selectors.Or(
            Presenter(FlatRowItem(x).Class(":selected")),
            Presenter(FlatRowItem(x).Class(":pointerover")),
            Presenter(FlatRowItem(x).Class(":pressed"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
            }
        });
    }

    /// <summary>
    /// The rail styles live on the rail ListBox itself, so they are scoped to section tiles only.
    /// </summary>
    private static void AddSectionRailStyles(Styles styles)
    {
        // Section rail tiles have a fixed size of 56 by 44, with content centred, so icons line up
        // in the wrap panel regardless of label length.
        styles.Add(new Style(x => SectionItem(x))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 56d),
                new Setter(Layoutable.HeightProperty, 44d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0d)),
                new Setter(Layoutable.MarginProperty, new Thickness(0d)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d))
            }
        });
        // The 1px transparent border keeps tiles from shifting if a border brush is ever set. The
        // corner radius follows the theme's ControlCornerRadius resource, so it matches other
        // controls.
        styles.Add(new Style(x => PartPresenter(SectionItem(x)))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1d)),
                new Setter(ContentPresenter.CornerRadiusProperty, Resource("ControlCornerRadius"))
            }
        });
        // The selected-and-hovered case is listed explicitly so that it keeps the selected fill.
        // The plain hover rule that follows would otherwise match with equal specificity and,
        // being later, replace it.
        styles.Add(new Style(x => Selectors.Or(
            PartPresenter(SectionItem(x).Class(":selected")),
            PartPresenter(SectionItem(x).Class(":selected").Class(":pointerover"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorSecondaryBrush"))
            }
        });
        styles.Add(new Style(x => PartPresenter(SectionItem(x).Class(":pointerover")))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("SubtleFillColorTertiaryBrush"))
            }
        });
        // This default reaches every icon under the rail. The tile-state rule below overrides it,
        // because the added :selected or :pointerover class gives it higher specificity.
        styles.Add(new Style(x => x.OfType<ListBox>().Class("picker-sections").Descendant().OfType<PhosphorIcon>())
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // Icons and labels in the rail are dimmed to the secondary brush and raised to the primary
        // brush only on the selected or hovered tile.
        styles.Add(new Style(x => Selectors.Or(
            SectionItem(x).Class(":selected").Descendant().OfType<PhosphorIcon>(),
            SectionItem(x).Class(":pointerover").Descendant().OfType<PhosphorIcon>()))
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
        // Rail labels start out dimmed, like the icons, so an unselected tile reads as secondary
        // text.
        styles.Add(new Style(x => x.OfType<ListBox>().Class("picker-sections").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorSecondaryBrush"))
            }
        });
        // A tile that is both selected and hovered matches either branch and receives the same
        // primary brush. Unlike the fill rules, no combined case is needed here.
        styles.Add(new Style(x => Selectors.Or(
            SectionItem(x).Class(":selected").Descendant().OfType<TextBlock>(),
            SectionItem(x).Class(":pointerover").Descendant().OfType<TextBlock>()))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextFillColorPrimaryBrush"))
            }
        });
    }
}
