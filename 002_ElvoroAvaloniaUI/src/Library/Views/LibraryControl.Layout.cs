using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Trait;
using Elvoro.AvaloniaUI.Library.ViewModels.Nodes;
using Elvoro.AvaloniaUI.Library.Views.Editors;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Library.Views;

/// <summary>
/// The Library section's layout, built in code like its row and editor templates: the
/// navigator (category rail, search, tree, recycle-bin drawer) beside the editor pane, which
/// hosts the active editor between two width grips.
/// </summary>
public sealed partial class LibraryControl : SectionRootControl<LibraryViewModel>
{
    private Grid NavigatorGrid = null!;
    private Grid NavigationGrid = null!;
    private ListBox CategoryRail = null!;
    private Button SearchIconButton = null!;
    private TextBox SearchBox = null!;
    private TreeView NavTree = null!;
    private ListBox BinList = null!;
    private Border EditorPane = null!;
    private Grid PartEditorWidthViewport = null!;
    private Border PartLeftEditorWidthGrip = null!;
    private Border PartRightEditorWidthGrip = null!;
    private ContentControl ActiveEditorHost = null!;

    /// <summary>
    /// Columns of <see cref="NavigatorGrid"/>: the navigator (its width is widened by the open bin
    /// drawer, see SyncNavColumnForBin), a 4 px splitter and the editor. Columns of
    /// <see cref="NavigationGrid"/>: the navigation and the bin drawer, whose width follows
    /// <see cref="LibraryViewModel.BinDrawerWidth"/>.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        NavigatorGrid = new Grid { Name = "NavigatorGrid" };
        NavigatorGrid.ColumnDefinitions.Add(new ColumnDefinition(300, GridUnitType.Pixel) { MinWidth = 220 });
        NavigatorGrid.ColumnDefinitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
        NavigatorGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 200 });
        Content = NavigatorGrid;

        NavigationGrid = new Grid { Name = "NavigationGrid" };
        NavigationGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 180 });
        var binColumn = new ColumnDefinition(0, GridUnitType.Pixel);
        NavigationGrid.ColumnDefinitions.Add(binColumn);
        Grid.SetColumn(NavigationGrid, 0);
        NavigatorGrid.Children.Add(NavigationGrid);
        // A column has no DataContext of its own, so its width is bound to the view model
        // explicitly each time the DataContext changes.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LibraryViewModel vm)
                binColumn.Bind(ColumnDefinition.WidthProperty,
                    new Binding(nameof(LibraryViewModel.BinDrawerWidth)) { Source = vm, Mode = BindingMode.TwoWay });
        };

        NavigationGrid.Children.Add(BuildNavigation());

        var binDrawer = BuildBinDrawer();
        Grid.SetColumn(binDrawer, 1);
        NavigationGrid.Children.Add(binDrawer);

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        Grid.SetColumn(splitter, 1);
        NavigatorGrid.Children.Add(splitter);

        EditorPane = new Border { Name = "EditorPane", Background = Brushes.Transparent };
        EditorPane.Classes.Add("editor-pane");
        Grid.SetColumn(EditorPane, 2);
        NavigatorGrid.Children.Add(EditorPane);

        PartEditorWidthViewport = new Grid { Name = "PartEditorWidthViewport" };
        PartEditorWidthViewport.ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,*");
        EditorPane.Child = PartEditorWidthViewport;

        PartLeftEditorWidthGrip = BuildEditorWidthGrip("PartLeftEditorWidthGrip", 1);
        PartEditorWidthViewport.Children.Add(PartLeftEditorWidthGrip);

        ActiveEditorHost = new ContentControl
        {
            Name = "ActiveEditorHost",
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        Grid.SetColumn(ActiveEditorHost, 2);
        ActiveEditorHost.Bind(ContentControl.ContentProperty, new Binding(nameof(LibraryViewModel.ActiveEditor)));
        AddEditorTemplates(ActiveEditorHost.DataTemplates);
        PartEditorWidthViewport.Children.Add(ActiveEditorHost);

        PartRightEditorWidthGrip = BuildEditorWidthGrip("PartRightEditorWidthGrip", 3);
        PartEditorWidthViewport.Children.Add(PartRightEditorWidthGrip);

        foreach (var named in new Control[]
                 {
                     NavigatorGrid, NavigationGrid, CategoryRail, SearchIconButton, SearchBox, NavTree, BinList,
                     EditorPane, PartEditorWidthViewport, PartLeftEditorWidthGrip, PartRightEditorWidthGrip,
                     ActiveEditorHost,
                 })
        {
            nameScope.Register(named.Name!, named);
        }

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Category rail on top, then the tool row (create, search, bin), then the tree, the search
    /// results or the trait-filter results, whichever the view model is showing.
    /// </summary>
    private Control BuildNavigation()
    {
        var navigation = new DockPanel();

        CategoryRail = new ListBox { Name = "CategoryRail" };
        CategoryRail.Classes.Add("category-rail");
        CategoryRail.ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
        CategoryRail.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(LibraryViewModel.Categories)));
        CategoryRail.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(LibraryViewModel.ActiveCategory)) { Mode = BindingMode.TwoWay });
        CategoryRail.ItemTemplate = new FuncDataTemplate<LibraryCategory>((_, _) => BuildCategoryTile());
        DockPanel.SetDock(CategoryRail, Dock.Top);
        navigation.Children.Add(CategoryRail);

        var tools = new DockPanel { Margin = new Thickness(4, 2, 4, 4) };
        DockPanel.SetDock(tools, Dock.Top);

        var create = new Button { Content = new PhosphorIcon { Icon = "plus" } };
        create.Classes.Add("tool");
        create.Bind(Visual.IsVisibleProperty, new Binding(nameof(LibraryViewModel.HasCategoryCreateAction)));
        create.Bind(ToolTip.TipProperty, new Binding(nameof(LibraryViewModel.CategoryCreateActionLabel)));
        create.Click += OnCategoryCreateClicked;
        DockPanel.SetDock(create, Dock.Right);
        tools.Children.Add(create);

        var bin = new ToggleButton { Content = new PhosphorIcon { Icon = "trash" } };
        bin.Classes.Add("tool");
        bin.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(LibraryViewModel.IsBinOpen)) { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(bin, "Recycle bin");
        DockPanel.SetDock(bin, Dock.Right);
        tools.Children.Add(bin);

        SearchIconButton = new Button { Name = "SearchIconButton", Content = new PhosphorIcon { Icon = "magnifying-glass" } };
        SearchIconButton.Classes.Add("tool");
        ToolTip.SetTip(SearchIconButton, "Search");
        DockPanel.SetDock(SearchIconButton, Dock.Left);
        tools.Children.Add(SearchIconButton);

        SearchBox = new TextBox { Name = "SearchBox", PlaceholderText = "Search…", IsVisible = false };
        SearchBox.Bind(TextBox.TextProperty, new Binding(nameof(LibraryViewModel.SearchText)) { Mode = BindingMode.TwoWay });
        tools.Children.Add(SearchBox);
        navigation.Children.Add(tools);

        var body = new Panel();
        navigation.Children.Add(body);

        NavTree = new TreeView { Name = "NavTree", SelectionMode = SelectionMode.Multiple };
        NavTree.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(LibraryViewModel.ActiveNavigatorChildren)));
        NavTree.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(LibraryViewModel.Selected)) { Mode = BindingMode.TwoWay });
        NavTree.Bind(Visual.IsVisibleProperty, new Binding(nameof(LibraryViewModel.IsShowingLibraryTree)));
        NavTree.ItemTemplate = new FuncTreeDataTemplate<LibraryNodeViewModel>((_, _) => BuildNavRowTemplate(), node => node.Children);
        NavTree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(LibraryNodeViewModel.IsExpanded)) { Mode = BindingMode.TwoWay }) },
        });
        DragDrop.SetAllowDrop(NavTree, true);
        body.Children.Add(NavTree);

        var searchResults = new ListBox();
        searchResults.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(LibraryViewModel.SearchResults)));
        searchResults.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(LibraryViewModel.Selected)) { Mode = BindingMode.TwoWay });
        searchResults.Bind(Visual.IsVisibleProperty, new Binding(nameof(LibraryViewModel.IsSearching)));
        searchResults.ItemTemplate = new FuncDataTemplate<LibraryNodeViewModel>((_, _) => BuildNavRowTemplate());
        body.Children.Add(searchResults);

        var filterResults = new DockPanel();
        filterResults.Bind(Visual.IsVisibleProperty, new Binding(nameof(LibraryViewModel.ShowTraitFilterResults)));
        var presets = new ItemsControl { ItemsPanel = SavedFilterItemsPanelTemplate, ItemTemplate = SavedFilterRowTemplate };
        presets.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(LibraryViewModel.FilterPresets)));
        DockPanel.SetDock(presets, Dock.Top);
        filterResults.Children.Add(presets);
        var filtered = new ListBox();
        filtered.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(LibraryViewModel.FilteredTagResults)));
        filtered.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(LibraryViewModel.Selected)) { Mode = BindingMode.TwoWay });
        filtered.ItemTemplate = new FuncDataTemplate<LibraryNodeViewModel>((_, _) => BuildNavRowTemplate());
        filterResults.Children.Add(filtered);
        body.Children.Add(filterResults);

        return navigation;
    }

    /// <summary>One category of the rail: its glyph and short label.</summary>
    private static Control BuildCategoryTile()
    {
        var tile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var icon = new PhosphorIcon { VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(PhosphorIcon.IconProperty, new Binding(nameof(LibraryCategory.Icon)));
        tile.Children.Add(icon);
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        label.Classes.Add("micro-label");
        label.Bind(TextBlock.TextProperty, new Binding(nameof(LibraryCategory.Label)));
        tile.Children.Add(label);
        return tile;
    }

    /// <summary>
    /// The recycle-bin drawer: a 4 px splitter on its left edge, a header with "Empty bin", and
    /// the recycled rows, drawn like navigator rows.
    /// </summary>
    private Control BuildBinDrawer()
    {
        var drawer = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
        drawer.Bind(Visual.IsVisibleProperty, new Binding(nameof(LibraryViewModel.IsBinOpen)));

        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Columns };
        drawer.Children.Add(splitter);

        var content = new DockPanel();
        Grid.SetColumn(content, 1);
        drawer.Children.Add(content);

        var header = new DockPanel { Margin = new Thickness(4, 2, 4, 4) };
        DockPanel.SetDock(header, Dock.Top);
        var empty = new Button { Content = "Empty bin" };
        empty.Classes.Add("tool");
        empty.Bind(Button.CommandProperty, new Binding(nameof(LibraryViewModel.EmptyRecycleBinCommand)));
        DockPanel.SetDock(empty, Dock.Right);
        header.Children.Add(empty);
        var title = new TextBlock { Text = "RECYCLE BIN", VerticalAlignment = VerticalAlignment.Center };
        title.Classes.Add("header-group");
        header.Children.Add(title);
        content.Children.Add(header);

        BinList = new ListBox { Name = "BinList" };
        BinList.Bind(ItemsControl.ItemsSourceProperty, new Binding("BinGroup.Children"));
        BinList.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding(nameof(LibraryViewModel.Selected)) { Mode = BindingMode.TwoWay });
        BinList.ItemTemplate = new FuncDataTemplate<LibraryNodeViewModel>((_, _) => BuildNavRowTemplate());
        content.Children.Add(BinList);

        return drawer;
    }

    /// <summary>A resize grip beside the editor host; WireEditorWidthGrip gives it its drag.</summary>
    private static Border BuildEditorWidthGrip(string name, int column)
    {
        var grip = new Border
        {
            Name = name,
            Width = 12,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.SizeWestEast),
        };
        Grid.SetColumn(grip, column);
        return grip;
    }

    /// <summary>
    /// One editor view per editor view model the Library opens (see OpenEditorFor); the scene and
    /// background-note editors use their own templates, which also show the "open in its own
    /// window" notice.
    /// </summary>
    private void AddEditorTemplates(DataTemplates templates)
    {
        templates.Add(new FuncDataTemplate<SceneEditorViewModel>((_, _) => BuildSceneEditorTemplate()));
        templates.Add(new FuncDataTemplate<BackgroundNoteEditorViewModel>((_, _) => BuildBackgroundNoteEditorTemplate()));
        templates.Add(new FuncDataTemplate<TagEditorViewModel>((_, _) => new TagEditorView()));
        templates.Add(new FuncDataTemplate<TagTypeEditorViewModel>((_, _) => new TagTypeEditorView()));
        templates.Add(new FuncDataTemplate<TraitKeyEditorViewModel>((_, _) => new TraitKeyEditorView()));
        templates.Add(new FuncDataTemplate<MetricKeyEditorViewModel>((_, _) => new MetricKeyEditorView()));
        templates.Add(new FuncDataTemplate<MarkerEditorViewModel>((_, _) => new MarkerEditorView()));
        templates.Add(new FuncDataTemplate<OutcomeEditorViewModel>((_, _) => new OutcomeEditorView()));
        templates.Add(new FuncDataTemplate<AssetEditorViewModel>((_, _) => BuildAssetEditorView()));
    }

    /// <summary>
    /// The asset editor: the image with its dimensions. A missing asset offers its replacement
    /// menu on right-click (OnMissingAssetContextRequested).
    /// </summary>
    private Control BuildAssetEditorView()
    {
        var panel = new StackPanel { Spacing = 8, Margin = new Thickness(12, 10, 8, 12) };
        panel.ContextRequested += OnMissingAssetContextRequested;

        var image = new Image { MaxHeight = 480, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        image.Bind(Image.SourceProperty, new Binding(nameof(AssetEditorViewModel.Asset))
        {
            Converter = ImageAssetToImageSourceConverter.Instance,
            ConverterParameter = "960",
        });
        image.Bind(Visual.IsVisibleProperty, new Binding(nameof(AssetEditorViewModel.IsAvailable)));
        panel.Children.Add(image);

        var dimensions = new TextBlock();
        dimensions.Classes.Add("meta");
        dimensions.Bind(TextBlock.TextProperty, new Binding(nameof(AssetEditorViewModel.Dimensions)));
        dimensions.Bind(Visual.IsVisibleProperty, new Binding(nameof(AssetEditorViewModel.HasDimensions)));
        panel.Children.Add(dimensions);

        var missing = new TextBlock
        {
            Text = "This image's file is missing. Right-click to replace it.",
            TextWrapping = TextWrapping.Wrap,
        };
        missing.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(AssetEditorViewModel.IsAvailable)));
        panel.Children.Add(missing);

        return new ScrollViewer { Content = panel };
    }
}
