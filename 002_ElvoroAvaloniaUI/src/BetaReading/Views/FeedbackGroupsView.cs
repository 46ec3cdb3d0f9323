/*
 * Builds the beta-reading feedback screen in code and wires it to the view model through
 * string-path bindings. The layout has five parts: a narrow rail with the bin toggle, an optional
 * deleted-files panel, a groups rail with a tree of groups, versions and receipts, a splitter, and
 * a detail area that shows either an empty state, receipt or snapshot detail, or group detail.
 * BuildLayout creates every control, registers three named parts in a local name scope, and
 * attaches that scope only at the very end. Row and detail builders are handed to data templates,
 * so they run when items are realized rather than here. Small helpers supply the tree's styles,
 * the bin header buttons and the resource lookups.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Reordering;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class FeedbackGroupsView : Elvoro.AvaloniaUI.Mvvm.BoundViewControl<Elvoro.AvaloniaUI.BetaReading.ViewModels.BetaReadingViewModel>
{
    /// <summary>
    /// Creates the whole control tree once and sets it as Content. Visibility is driven entirely by
    /// bool bindings, so panels are never added or removed later. Changing which view-model flag a
    /// panel binds to changes which panels can appear together.
    /// </summary>
    private void BuildLayout()
    {
        // Collects the names registered below. It stays detached from this control until every
        // registration is done.
        var nameScope = new NameScope();

        // The outer grid holds only the five-column layout grid, which leaves room to add overlays
        // above it later without reworking the columns.
        var root = new Grid();
        Content = root;

        var layout = new Grid();
        root.Children.Add(layout);
        // Five columns: bin rail (56), bin panel (Auto), groups rail (420, no narrower than 300),
        // splitter (Auto) and detail (Star, no narrower than 320). The splitter in column 3
        // resizes its neighbours, the groups rail and the detail pane.
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(56, GridUnitType.Pixel)));
        // The bin panel sits in this Auto column. While that panel is hidden it takes no space, so
        // the column shrinks to zero and the groups rail slides left against the bin rail.
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(420, GridUnitType.Pixel)) { MinWidth = 300 });
        layout.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        layout.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)) { MinWidth = 320 });

        // Bin rail
        var binRail = new Border();
        // The rail occupies column 0, which is exactly 56 pixels wide, so the toggle below fills
        // its width.
        layout.Children.Add(binRail);
        Grid.SetColumn(binRail, 0);
        BindResource(binRail, Border.BackgroundProperty, "ControlFillColorSecondaryBrush");

        // The toggle's width of 56 matches the rail column. Bottom alignment parks it at the foot
        // of the rail, with a 2-pixel gap below it.
        var binToggle = new ToggleButton
        {
            Width = 56,
            Margin = new Thickness(0, 0, 0, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 8, 2, 8),
        };
        binRail.Child = binToggle;
        // The binding is two-way, so clicking the toggle writes IsImportBinOpen, and any change to
        // IsImportBinOpen from the view model updates the toggle's checked look. The bin panel's
        // visibility binds to the same property.
        binToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsImportBinOpen") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(binToggle, "Deleted files bin");

        var binToggleContent = new StackPanel { Spacing = 2 };
        binToggle.Content = binToggleContent;
        var binIcon = new PhosphorIcon();
        binToggleContent.Children.Add(binIcon);
        // Binding the icon through BindResource lets it follow later changes to the IconDelete
        // resource instead of capturing it once.
        BindResource(binIcon, PhosphorIcon.IconProperty, "IconDelete");
        binIcon.HorizontalAlignment = HorizontalAlignment.Center;
        var binLabel = new TextBlock { Text = "Bin" };
        binToggleContent.Children.Add(binLabel);
        binLabel.Classes.Add("micro-label");
        binLabel.TextAlignment = TextAlignment.Center;

        // Groups rail
        var groupsBorder = new Border();
        layout.Children.Add(groupsBorder);
        // Column 2 is the resizable groups column. Its 1-pixel right border separates it from the
        // splitter.
        Grid.SetColumn(groupsBorder, 2);
        BindResource(groupsBorder, Border.BackgroundProperty, "ChromeBackgroundBrush");
        BindResource(groupsBorder, Border.BorderBrushProperty, "ChromeBorderBrush");
        groupsBorder.BorderThickness = new Thickness(0, 0, 1, 0);

        // The Name is set on the control and also registered in the local scope, so FindControl on
        // this view can locate the rail by that name.
        var groupsRail = new Grid { Name = "PartGroupsRail" };
        groupsBorder.Child = groupsRail;
        nameScope.Register("PartGroupsRail", groupsRail);
        // Row 0 holds the header and takes its natural height. Row 1 gives all remaining height to
        // the scrolling tree.
        groupsRail.RowDefinitions = new RowDefinitions("Auto,*");
        groupsRail.Margin = new Thickness(10);
        // The gap is read once through SetStaticResource. If ChromeBandGap changes later, the
        // spacing stays at the first value, and a missing key leaves the default spacing.
        SetStaticResource(groupsRail, Grid.RowSpacingProperty, "ChromeBandGap");

        var groupsHeader = new StackPanel();
        groupsRail.Children.Add(groupsHeader);
        Grid.SetRow(groupsHeader, 0);
        SetStaticResource(groupsHeader, StackPanel.SpacingProperty, "ChromeBandGap");

        var groupsTitleRow = new Grid();
        groupsHeader.Children.Add(groupsTitleRow);
        // The star column lets the title take the spare width and pins the new-group button to the
        // right edge.
        groupsTitleRow.ColumnDefinitions = new ColumnDefinitions("*,Auto");

        var groupsTitle = new TextBlock();
        groupsTitleRow.Children.Add(groupsTitle);
        groupsTitle.Classes.Add("header-group");
        groupsTitle.Text = "GROUPS";
        groupsTitle.VerticalAlignment = VerticalAlignment.Center;

        var newGroupButton = new Button();
        groupsTitleRow.Children.Add(newGroupButton);
        Grid.SetColumn(newGroupButton, 1);
        newGroupButton.Classes.Add("tool");
        newGroupButton.Classes.Add("chip-icon");
        // The button takes its enabled state and its action from CreateFeedbackGroupCommand on the
        // view model.
        newGroupButton.Bind(Button.CommandProperty, new Binding("CreateFeedbackGroupCommand"));
        ToolTip.SetTip(newGroupButton, "New group…");
        AutomationProperties.SetName(newGroupButton, "New group");
        var newGroupIcon = new PhosphorIcon();
        newGroupButton.Content = newGroupIcon;
        BindResource(newGroupIcon, PhosphorIcon.IconProperty, "IconAdd");

        var importButton = new Button();
        groupsHeader.Children.Add(importButton);
        importButton.Classes.Add("accent");
        importButton.Classes.Add("compact-control");
        importButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        importButton.HorizontalContentAlignment = HorizontalAlignment.Center;
        importButton.Bind(Button.CommandProperty, new Binding("ImportCommand"));
        importButton.Content = "Import reader packages…";
        // The tooltip promises that the import step suggests the current group, which depends on
        // the view model's tree selection.
        ToolTip.SetTip(importButton, "Import the reviewed packages your readers sent back. The next step suggests the current group; you can choose another.");

        // Horizontal scrolling is disabled so the tree is measured to the rail's width instead of
        // growing sideways with long labels.
        var treeScroller = new ScrollViewer();
        groupsRail.Children.Add(treeScroller);
        Grid.SetRow(treeScroller, 1);
        treeScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;

        var groupTree = new TreeView { Name = "GroupTree" };
        treeScroller.Content = groupTree;
        nameScope.Register("GroupTree", groupTree);
        groupTree.Classes.Add("groups-tree");
        // Only the top-level group summaries come from this binding. Deeper levels come from the
        // child selectors in the templates below.
        groupTree.Bind(ItemsControl.ItemsSourceProperty, new Binding("FeedbackGroupSummaries"));
        // Multiple selection is allowed, but SelectedRailItem is bound to the single
        // SelectedItem, so the view model only learns about one selected node.
        groupTree.SelectionMode = SelectionMode.Multiple;
        groupTree.Bind(TreeView.SelectedItemProperty, new Binding("SelectedRailItem") { Mode = BindingMode.TwoWay });
        groupTree.Background = Brushes.Transparent;
        groupTree.BorderThickness = new Thickness(0);
        ScrollViewer.SetHorizontalScrollBarVisibility(groupTree, ScrollBarVisibility.Disabled);
        // Drag reordering is switched on here. Drops are handled by whatever GroupReorderTarget
        // the view model exposes.
        TreeReorder.SetEnabled(groupTree, true);
        groupTree.Bind(TreeReorder.HandlerProperty, new Binding("GroupReorderTarget"));
        // Overrides the per-level indent resource for this tree only, which keeps nested versions
        // and receipts compact inside the 300–420 pixel rail.
        groupTree.Resources.Add("TreeViewItemIndent", 10d);

        // The styles target the groups-tree class, so they only take effect because that class was
        // added to the tree above.
        AddGroupTreeStyles(groupTree);

        // Group and version templates supply a child selector, which forms the tree: group to its
        // files (versions and receipts) to receipts. Receipts use a plain FuncDataTemplate, so they
        // are always leaves.
        groupTree.DataTemplates.Add(new FuncTreeDataTemplate<BetaFeedbackGroupSummaryVm>(
            (group, _) => BuildGroupRow(group),
            group => group.Files));
        groupTree.DataTemplates.Add(new FuncTreeDataTemplate<BetaFeedbackVersionNodeVm>(
            (version, _) => BuildVersionRow(),
            version => version.Files));
        groupTree.DataTemplates.Add(new FuncDataTemplate<BetaFeedbackReceiptVm>(
            (receipt, _) => BuildReceiptRow(receipt)));

        // Deleted files bin
        var binPanel = new Border();
        layout.Children.Add(binPanel);
        Grid.SetColumn(binPanel, 1);
        binPanel.Width = 240;
        binPanel.Bind(Visual.IsVisibleProperty, new Binding("IsImportBinOpen"));
        BindResource(binPanel, Border.BackgroundProperty, "ControlFillColorDefaultBrush");
        BindResource(binPanel, Border.BorderBrushProperty, "ControlStrokeColorDefaultBrush");
        binPanel.BorderThickness = new Thickness(0, 0, 1, 0);

        var binGrid = new Grid();
        binPanel.Child = binGrid;
        binGrid.RowDefinitions = new RowDefinitions("Auto,Auto,*");

        var binHeader = new Grid();
        binGrid.Children.Add(binHeader);
        Grid.SetRow(binHeader, 0);
        // The header columns are: the title in the star column, then the count text, then the
        // clear, restore and close buttons in columns 2, 3 and 4.
        binHeader.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto");
        binHeader.Margin = new Thickness(8, 8, 4, 4);

        var binTitle = new TextBlock { Text = "DELETED FILES" };
        binHeader.Children.Add(binTitle);
        binTitle.Classes.Add("header-group");
        binTitle.VerticalAlignment = VerticalAlignment.Center;

        var binMeta = new TextBlock();
        binHeader.Children.Add(binMeta);
        Grid.SetColumn(binMeta, 1);
        // RecycledImportCountText is display-ready text from the view model. The view does no
        // counting of its own.
        binMeta.Bind(TextBlock.TextProperty, new Binding("RecycledImportCountText"));
        binMeta.Classes.Add("chrome-meta");
        binMeta.VerticalAlignment = VerticalAlignment.Center;
        binMeta.Margin = new Thickness(4, 0, 4, 0);

        // The clear and restore buttons are enabled only while HasRecycledImports is true. The
        // close button below has no such binding, so it stays usable when the bin is empty.
        var clearBinButton = CreateBinButton(binHeader, 2, "ClearImportBinCommand", "IconDelete");
        clearBinButton.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("HasRecycledImports"));
        ToolTip.SetTip(clearBinButton, "Clear all");
        AutomationProperties.SetName(clearBinButton, "Clear all deleted files");

        var restoreBinButton = CreateBinButton(binHeader, 3, "RestoreAllRecycledImportsCommand", "IconUndo");
        restoreBinButton.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("HasRecycledImports"));
        ToolTip.SetTip(restoreBinButton, "Restore all");
        AutomationProperties.SetName(restoreBinButton, "Restore all deleted files");

        var closeBinButton = CreateBinButton(binHeader, 4, "ToggleImportBinCommand", "IconDismiss");
        ToolTip.SetTip(closeBinButton, "Close bin");
        AutomationProperties.SetName(closeBinButton, "Close deleted files bin");

        var binHint = new TextBlock();
        binGrid.Children.Add(binHint);
        Grid.SetRow(binHint, 1);
        // The leading "!" negates HasRecycledImports. The hint therefore shows only while the bin
        // is empty and disappears as soon as one import lands there.
        binHint.Bind(Visual.IsVisibleProperty, new Binding("!HasRecycledImports"));
        binHint.Text = "Deleted files land here. Drag one onto a group to restore it there.";
        binHint.Classes.Add("label-field");
        binHint.TextWrapping = TextWrapping.Wrap;
        binHint.Margin = new Thickness(8, 4, 8, 4);

        // Registered by name so code elsewhere in this view can look up the bin list, for example
        // to take part in dragging items onto groups.
        var binList = new ListBox { Name = "ImportBinList" };
        binGrid.Children.Add(binList);
        nameScope.Register("ImportBinList", binList);
        Grid.SetRow(binList, 2);
        binList.Classes.Add("search-results");
        binList.Bind(ItemsControl.ItemsSourceProperty, new Binding("RecycledImports"));
        binList.Background = Brushes.Transparent;
        ScrollViewer.SetHorizontalScrollBarVisibility(binList, ScrollBarVisibility.Disabled);
        // The panel that lays out the bin items comes from BuildImportBinPanel, which is called
        // whenever the list needs its items panel.
        binList.ItemsPanel = new FuncTemplate<Panel?>(BuildImportBinPanel);
        // The template is typed to BetaFeedbackRecycledImportVm, so each entry in RecycledImports
        // is drawn by BuildRecycledImportRow.
        binList.ItemTemplate = new FuncDataTemplate<BetaFeedbackRecycledImportVm>(
            (import, _) => BuildRecycledImportRow(import));

        // Empty state
        var emptyState = new StackPanel();
        layout.Children.Add(emptyState);
        Grid.SetColumn(emptyState, 4);
        // The empty state and the detail pane share column 4 and use opposite HasImportedSheets
        // bindings, so exactly one of them is visible at a time.
        emptyState.Bind(Visual.IsVisibleProperty, new Binding("!HasImportedSheets"));
        // Centering within column 4, together with a MaxWidth of 460, keeps the explainer text in
        // a readable block however wide the detail column becomes.
        emptyState.HorizontalAlignment = HorizontalAlignment.Center;
        emptyState.VerticalAlignment = VerticalAlignment.Center;
        emptyState.Spacing = 12;
        emptyState.MaxWidth = 460;

        var emptyTitle = new TextBlock();
        emptyState.Children.Add(emptyTitle);
        emptyTitle.Classes.Add("header-page");
        emptyTitle.Text = "No feedback yet";
        emptyTitle.HorizontalAlignment = HorizontalAlignment.Center;

        var emptyImportButton = new Button();
        emptyState.Children.Add(emptyImportButton);
        emptyImportButton.Classes.Add("accent");
        emptyImportButton.HorizontalAlignment = HorizontalAlignment.Center;
        // This button binds to the same ImportCommand as the rail's import button, so both share
        // one enabled state and one action.
        emptyImportButton.Bind(Button.CommandProperty, new Binding("ImportCommand"));
        emptyImportButton.Content = "Import reader packages…";

        var emptyExplainer = new TextBlock();
        emptyState.Children.Add(emptyExplainer);
        emptyExplainer.Classes.Add("explainer");
        emptyExplainer.TextWrapping = TextWrapping.Wrap;
        emptyExplainer.TextAlignment = TextAlignment.Center;
        emptyExplainer.Text = "Each reader returns the package you sent them, with their answers written into it. Import it into a group such as Alpha readers or Editors. Separate groups keep each batch of feedback apart so you can compare them later.";

        var emptySendHint = new TextBlock();
        emptyState.Children.Add(emptySendHint);
        emptySendHint.Classes.Add("explainer");
        emptySendHint.TextWrapping = TextWrapping.Wrap;
        emptySendHint.TextAlignment = TextAlignment.Center;
        emptySendHint.Text = "Send to Readers creates the package your readers need.";

        // Splitter
        var splitter = new GridSplitter();
        // Column 3 is Auto, so the splitter's 4-pixel width sets that column's size. Dragging it
        // trades width between the groups column (minimum 300) and the detail column (minimum
        // 320).
        layout.Children.Add(splitter);
        Grid.SetColumn(splitter, 3);
        splitter.Width = 4;
        splitter.ResizeDirection = GridResizeDirection.Columns;
        BindResource(splitter, TemplatedControl.BackgroundProperty, "ControlStrokeColorDefaultBrush");

        // Detail pane
        var detail = new Grid();
        // The detail grid is hidden until HasImportedSheets becomes true. The empty state in the
        // same column covers the other case.
        layout.Children.Add(detail);
        Grid.SetColumn(detail, 4);
        detail.RowDefinitions = new RowDefinitions("Auto,*");
        detail.Bind(Visual.IsVisibleProperty, new Binding("HasImportedSheets"));

        var detailHeader = new Border();
        detail.Children.Add(detailHeader);
        Grid.SetRow(detailHeader, 0);
        BindResource(detailHeader, Border.BackgroundProperty, "ChromeBackgroundBrush");
        BindResource(detailHeader, Border.BorderBrushProperty, "ChromeBorderBrush");
        detailHeader.BorderThickness = new Thickness(0, 0, 0, 1);
        // The header band appears only for group detail. File and snapshot views use the full
        // height without a title bar.
        detailHeader.Bind(Visual.IsVisibleProperty, new Binding("IsShowingGroupDetail"));
        SetStaticResource(detailHeader, Decorator.PaddingProperty, "ChromeBandPadding");

        var detailTitle = new TextBlock();
        detailHeader.Child = detailTitle;
        detailTitle.Classes.Add("header-page");
        // The binding uses a nested path. While SelectedFeedbackGroupSummary is null, the path
        // does not resolve and the title shows nothing.
        detailTitle.Bind(TextBlock.TextProperty, new Binding("SelectedFeedbackGroupSummary.Label"));
        detailTitle.TextTrimming = TextTrimming.CharacterEllipsis;

        var selectionDetail = new Grid();
        detail.Children.Add(selectionDetail);
        Grid.SetRow(selectionDetail, 1);
        selectionDetail.Margin = new Thickness(14, 10, 14, 14);
        // selectionDetail and groupDetail share row 1. They rely on the view model never setting
        // IsShowingFileDetail and IsShowingGroupDetail to true together.
        selectionDetail.Bind(Visual.IsVisibleProperty, new Binding("IsShowingFileDetail"));

        // The ContentControl follows SelectedImportedSheet, and its template applies only to
        // BetaFeedbackReceiptVm content. A selected item of another type is not drawn by
        // BuildReceiptDetail.
        var receiptDetail = new ContentControl();
        selectionDetail.Children.Add(receiptDetail);
        // Receipt detail and snapshot peek overlap in one cell, with opposite SnapshotPeekIsOpen
        // bindings. Opening a peek hides the receipt it was opened from without dropping it.
        receiptDetail.Bind(Visual.IsVisibleProperty, new Binding("!SnapshotPeekIsOpen"));
        receiptDetail.Bind(ContentControl.ContentProperty, new Binding("SelectedImportedSheet"));
        receiptDetail.ContentTemplate = new FuncDataTemplate<BetaFeedbackReceiptVm>(
            (receipt, _) => BuildReceiptDetail(receipt));

        // This control shows whatever SnapshotPeek holds, using the BetaSnapshotPeekVm template.
        // It only becomes visible once SnapshotPeekIsOpen is true.
        var snapshotPeek = new ContentControl();
        selectionDetail.Children.Add(snapshotPeek);
        snapshotPeek.Bind(Visual.IsVisibleProperty, new Binding("SnapshotPeekIsOpen"));
        snapshotPeek.Bind(ContentControl.ContentProperty, new Binding("SnapshotPeek"));
        snapshotPeek.ContentTemplate = new FuncDataTemplate<BetaSnapshotPeekVm>(
            (peek, _) => BuildSnapshotPeek(peek));

        // Group detail shows while IsShowingGroupDetail is true, the same flag as the header
        // above. It is aligned top-left with a MaxWidth of 520 so its short hint and button do not
        // stretch across a wide pane.
        var groupDetail = new StackPanel();
        detail.Children.Add(groupDetail);
        Grid.SetRow(groupDetail, 1);
        groupDetail.Margin = new Thickness(14);
        groupDetail.Spacing = 10;
        groupDetail.Bind(Visual.IsVisibleProperty, new Binding("IsShowingGroupDetail"));
        groupDetail.HorizontalAlignment = HorizontalAlignment.Left;
        groupDetail.VerticalAlignment = VerticalAlignment.Top;
        groupDetail.MaxWidth = 520;

        var groupHint = new TextBlock();
        groupDetail.Children.Add(groupHint);
        groupHint.Classes.Add("body");
        groupHint.TextWrapping = TextWrapping.Wrap;
        groupHint.Text = "Expand the published versions in the group tree to inspect the returned .thrv files.";

        var renameButton = new Button();
        groupDetail.Children.Add(renameButton);
        renameButton.Classes.Add("tool");
        renameButton.HorizontalAlignment = HorizontalAlignment.Left;
        // The rename button appears only when the selected group reports IsRenameable. With no
        // selection, the nested path does not resolve and the button stays hidden.
        renameButton.Bind(Visual.IsVisibleProperty, new Binding("SelectedFeedbackGroupSummary.IsRenameable"));
        // Rename uses a click handler instead of a command binding. Registering for both Direct
        // and Bubble routing makes the handler receive the button's own Click event.
        renameButton.AddHandler(Button.ClickEvent, OnRenameSelectedGroupClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        renameButton.Content = "Rename group";

        // The scope is attached only after all three Register calls. Completing it then closes it
        // to new registrations, so any new named part has to be registered above these two lines.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds styles to the tree's own Styles collection. Selectors that do not start from the
    /// groups-tree class still reach only the tree and its descendants.
    /// </summary>
    private static void AddGroupTreeStyles(TreeView tree)
    {
        // Every item starts expanded, with compact padding and no minimum height. Because this is
        // a style value, a value set directly on an item still takes precedence, so items can
        // still be collapsed.
        tree.Styles.Add(new Style(x => x.OfType<TreeView>().Class("groups-tree").Descendant().OfType<TreeViewItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 3, 4, 3)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TreeViewItem.IsExpandedProperty, true),
            },
        });

        // Template() reaches into each item's control template for the panel named
        // PART_ExpandCollapseChevronContainer. If the active theme has no part with that name,
        // this style matches nothing and the chevron keeps its default margin.
        tree.Styles.Add(new Style(x => x.OfType<TreeView>().Class("groups-tree").Descendant().OfType<TreeViewItem>()
            .Template().OfType<Panel>().Name("PART_ExpandCollapseChevronContainer"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(6, 0, 6, 0)),
            },
        });

        // Row icons marked with the row-icon class use the secondary text brush by default. The
        // next style raises them to the primary brush.
        tree.Styles.Add(new Style(x => x.OfType<TreeView>().Class("groups-tree").Descendant().OfType<PhosphorIcon>().Class("row-icon"))
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, new DynamicResourceExtension("TextFillColorSecondaryBrush")),
            },
        });

        // The Or selector covers both the hover and the selected states. An icon is brightened
        // when its item is either pointed at or selected, and dims again when neither applies.
        tree.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<TreeView>().Class("groups-tree").Descendant().OfType<TreeViewItem>().Class(":pointerover")
                .Descendant().OfType<PhosphorIcon>().Class("row-icon"),
            x.OfType<TreeView>().Class("groups-tree").Descendant().OfType<TreeViewItem>().Class(":selected")
                .Descendant().OfType<PhosphorIcon>().Class("row-icon")))
        {
            Setters =
            {
                new Setter(PhosphorIcon.ForegroundProperty, new DynamicResourceExtension("TextFillColorPrimaryBrush")),
            },
        });

        // A scope-mark is a 2-pixel bar that is transparent by default. It takes the accent brush
        // only when a row builder also gives it the is-scope class.
        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("scope-mark"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 2d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(1)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 4, 1)),
                new Setter(Border.BackgroundProperty, Brushes.Transparent),
            },
        });

        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("scope-mark").Class("is-scope"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ChromeAccentBrush")),
            },
        });

        // The aggregate-label, aggregate-rule and no-group classes only style elements that the
        // row builders tag with these class names. They have no effect otherwise.
        tree.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("aggregate-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("ChromeTextSecondaryBrush")),
            },
        });

        tree.Styles.Add(new Style(x => x.OfType<Border>().Class("aggregate-rule"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 6, 0, 0)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("ChromeBorderBrush")),
            },
        });

        tree.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("no-group"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SystemFillColorCautionBrush")),
            },
        });

        // The overflow button is hidden through opacity rather than IsVisible. It therefore keeps
        // its layout slot, so rows do not shift when it appears, and it can still take keyboard
        // focus.
        tree.Styles.Add(new Style(x => x.OfType<Button>().Class("row-overflow"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0d),
            },
        });

        // The button becomes opaque when its row is hovered or selected, or when the button itself
        // has focus. The focus case keeps it visible to keyboard users while they tab onto it.
        tree.Styles.Add(new Style(x => Selectors.Or(
            x.OfType<TreeViewItem>().Class(":pointerover").Descendant().OfType<Button>().Class("row-overflow"),
            x.OfType<TreeViewItem>().Class(":selected").Descendant().OfType<Button>().Class("row-overflow"),
            x.OfType<Button>().Class("row-overflow").Class(":focus")))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 1d),
            },
        });
    }

    /// <summary>
    /// Adds an icon-only, borderless button to the given header column and binds its command by
    /// path name and its icon by resource key. It returns the button so the caller can add
    /// tooltips, automation names and enablement.
    /// </summary>
    private static Button CreateBinButton(Grid header, int column, string commandPath, string iconKey)
    {
        var button = new Button();
        header.Children.Add(button);
        Grid.SetColumn(button, column);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(4, 1, 4, 1);

        var icon = new PhosphorIcon();
        button.Content = icon;
        BindResource(icon, PhosphorIcon.IconProperty, iconKey);
        return button;
    }

    /// <summary>
    /// GetResourceObservable yields the resource's current value and yields again whenever it
    /// changes. Bound properties therefore follow resource updates, such as theme switches, the way
    /// a dynamic resource would.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Sets the property once from a resource, unlike BindResource. It first searches from the
    /// element itself, then falls back to the application, which covers elements not yet connected
    /// to a tree that holds the key.
    /// </summary>
    private static void SetStaticResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The second lookup reuses the same out variable. Comparing to true also handles a null
        // Application.Current, in which case the property is left unchanged.
        if (target.TryFindResource(key, out var value)
            || Application.Current?.TryFindResource(key, out value) == true)
        {
            target.SetValue(property, value);
        }
    }
}
