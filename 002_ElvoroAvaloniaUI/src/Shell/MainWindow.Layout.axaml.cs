/*
 * Builds the main window's whole visual tree in code instead of loading markup. A single-cell root
 * Grid holds the docked shell (ribbon, banners and a three-column content grid) and, on top of it,
 * full-window layers whose stacking is set by ZIndex rather than by order of addition: foreground
 * ambient 100, dock hints 150, start page 180, backup scrim 200, integrity scrim 250, splash 300,
 * quick open 350, tour 355–360 and toasts 400. Most visibility, content and commands come from
 * bindings by path against the window's DataContext. Brushes come from theme resources through
 * BindResource. Controls that other window code refers to by name go into one NameScope, which is
 * attached and completed only after every child exists.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.Views;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Docking;
using Elvoro.AvaloniaUI.Corkboard.Canvas;
using Elvoro.AvaloniaUI.Map.Canvas;
using Elvoro.AvaloniaUI.Analytics.Views;
using Elvoro.AvaloniaUI.Analytics.Views.Goals;
using Elvoro.AvaloniaUI.Analytics.Views.TagPeek;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.Books.Views;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.QuickOpen;
using Elvoro.AvaloniaUI.Shell.Ribbon;
using Elvoro.AvaloniaUI.Shell.Notifications;
using Elvoro.AvaloniaUI.Analytics;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AvaloniaUI.Workspace.Views;
using Elvoro.Rendering.Effects;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindow : Window, IDockEdgeHintHost
{
    /// <summary>
    /// Read by CreateBrandMark, which opens this asset and decodes a fresh Bitmap on every call, so
    /// the start page and splash each hold their own copy.
    /// </summary>
    private const string BrandMarkUri = "avares://Elvoro.AvaloniaUI/Assets/Branding/elvoro-mark.png";
    /// <summary>
    /// Resource keys looked up through BindResource, so the brushes follow whatever the current
    /// theme supplies under these names.
    /// </summary>
    private const string PageBackgroundKey = "ApplicationPageBackgroundThemeBrush";
    private const string ScrimKey = "ChromeScrimBrush";
    private const string SecondaryTextKey = "TextFillColorSecondaryBrush";
    /// <summary>
    /// Box-shadow text parsed by BoxShadows.Parse: x offset 0, y offset 6, blur 24, spread 0, then
    /// a colour with alpha; shared by the backup and integrity dialogs so both cast the same
    /// shadow.
    /// </summary>
    private const string DialogShadow = "0 6 24 0 #50000000";

    /// <summary>
    /// These fields are assigned while InitializeComponent builds the tree and stay null until it
    /// has run.
    /// </summary>
    private AmbientEffectOverlay ShellBackgroundAmbient;
    private TagPeekPanel ShellTagPeekPanel;
    private AmbientEffectOverlay ShellForegroundAmbient;
    private Border DockHintLeft;
    private Border DockHintRight;
    private QuickOpenOverlay QuickOpenOverlayControl;

    /// <summary>
    /// Every child goes into one root Grid cell, so each layer covers the whole window and ZIndex
    /// alone decides what sits on top. Register calls may happen in any order. The scope is
    /// attached to the window and Complete is called only at the very end, once all named controls
    /// have been registered. The title comes from WindowTitle, and the page background is bound on
    /// both the window and the root.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        this.Bind(TitleProperty, new Binding("WindowTitle"));
        Width = 900;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        BindResource(this, BackgroundProperty, PageBackgroundKey);

        var root = new Grid();
        BindResource(root, Panel.BackgroundProperty, PageBackgroundKey);
        Content = root;

        root.Children.Add(BuildShell(nameScope));

        ShellForegroundAmbient = new AmbientEffectOverlay
        {
            Layer = EffectLayer.Foreground,
            ZIndex = 100
        };
        Register(nameScope, ShellForegroundAmbient, "ShellForegroundAmbient");
        ShellForegroundAmbient.Bind(AmbientEffectOverlay.RendererProperty, new Binding("AmbientRenderer"));
        root.Children.Add(ShellForegroundAmbient);

        var tourHighlight = new TourHighlightOverlay { ZIndex = 355 };
        tourHighlight.Bind(DataContextProperty, new Binding("DesktopGuide"));
        root.Children.Add(tourHighlight);

        var tourHost = new DesktopGuidedTourHost { ZIndex = 360 };
        tourHost.Bind(DataContextProperty, new Binding("DesktopGuide"));
        AutomationProperties.SetName(tourHost, "Elvoro product guide");
        root.Children.Add(tourHost);

        DockHintLeft = CreateDockHint(HorizontalAlignment.Left, new CornerRadius(0, 3, 3, 0));
        Register(nameScope, DockHintLeft, "DockHintLeft");
        root.Children.Add(DockHintLeft);

        DockHintRight = CreateDockHint(HorizontalAlignment.Right, new CornerRadius(3, 0, 0, 3));
        Register(nameScope, DockHintRight, "DockHintRight");
        root.Children.Add(DockHintRight);

        root.Children.Add(BuildStartPage());
        root.Children.Add(BuildSplash());
        root.Children.Add(BuildBackupOverlay());
        root.Children.Add(BuildIntegrityOverlay());

        QuickOpenOverlayControl = new QuickOpenOverlay { ZIndex = 350 };
        Register(nameScope, QuickOpenOverlayControl, "QuickOpenOverlayControl");
        root.Children.Add(QuickOpenOverlayControl);

        var toasts = new ToastStripControl { ZIndex = 400 };
        toasts.Bind(DataContextProperty, new Binding("StatusNotifications"));
        root.Children.Add(toasts);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// The shell is hidden while the start page is up and disabled while the project is flagged
    /// unsafe, so the integrity scrim is not the only thing blocking input. Ribbon and banners both
    /// dock to the top in the order added, which puts the ribbon above the banners. The content
    /// grid is added last, so it fills what remains.
    /// </summary>
    private DockPanel BuildShell(NameScope nameScope)
    {
        var shell = new DockPanel();
        // A leading "!" negates the bound boolean, so this is the inverse of the start page's
        // visibility flag.
        shell.Bind(IsVisibleProperty, new Binding("!IsStartupLandingVisible"));
        shell.Bind(IsEnabledProperty, new Binding("!IsProjectUnsafe"));

        var ribbon = new RibbonHeader();
        DockPanel.SetDock(ribbon, Dock.Top);
        shell.Children.Add(ribbon);

        var banners = new BannerHostControl();
        DockPanel.SetDock(banners, Dock.Top);
        shell.Children.Add(banners);

        // Views and the background ambient sit in the middle star column. The tag peek and scene
        // editor hosts take their column from bindings, so either one can move into a side Auto
        // column, which sizes to it, or over the centre.
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        BindResource(content, Panel.BackgroundProperty, PageBackgroundKey);
        // Inside this grid the ambient host (ZIndex 1) draws under the views (3), and the peek and
        // scene editor hosts (5) draw above both.
        content.Children.Add(BuildViewHosts());
        content.Children.Add(BuildBackgroundAmbientHost(nameScope));
        content.Children.Add(BuildTagPeekHost(nameScope));
        content.Children.Add(BuildSceneEditorHost());
        shell.Children.Add(content);

        return shell;
    }

    /// <summary>
    /// All views are created up front and kept in the tree. Each one is switched by its own
    /// Is…Active flag rather than by swapping content. GoalsSectionView and AnalyticsView share the
    /// Analytics context, and WorkspaceControl gets no binding, so it inherits the window's
    /// context.
    /// </summary>
    private static Grid BuildViewHosts()
    {
        var views = new Grid { ZIndex = 3 };
        Grid.SetColumn(views, 1);

        views.Children.Add(CreateViewHost("IsWorkspaceActive", new WorkspaceControl()));
        views.Children.Add(CreateViewHost("IsCorkboardActive", WithDataContext(new CorkboardControl(), "Corkboard")));
        views.Children.Add(CreateViewHost("IsLibraryActive", WithDataContext(new LibraryControl(), "Library")));
        views.Children.Add(CreateViewHost("IsMapActive", WithDataContext(new MapControl(), "Map")));
        views.Children.Add(CreateViewHost("IsAnalyticsActive", WithDataContext(new AnalyticsView(), "Analytics")));
        views.Children.Add(CreateViewHost("IsGoalsActive", WithDataContext(new GoalsSectionView(), "Analytics")));
        views.Children.Add(CreateViewHost("IsBetaReadingActive", WithDataContext(new BetaReadingView(), "BetaReading")));

        var books = new BooksControl();
        // A Binding with no path targets the inherited DataContext itself, so Books receives the
        // whole window view model rather than a sub-object.
        books.Bind(DataContextProperty, new Binding());
        views.Children.Add(CreateViewHost("IsBooksActive", books));

        return views;
    }

    /// <summary>
    /// Shown only while IsShellFallbackAmbientActive is true. It uses the same AmbientRenderer
    /// binding as the foreground overlay, but on the background layer.
    /// </summary>
    private Panel BuildBackgroundAmbientHost(NameScope nameScope)
    {
        var host = new Panel { ZIndex = 1 };
        Grid.SetColumn(host, 1);
        host.Bind(IsVisibleProperty, new Binding("IsShellFallbackAmbientActive"));

        ShellBackgroundAmbient = new AmbientEffectOverlay
        {
            Layer = EffectLayer.Background,
            SharedFieldViewport = true
        };
        Register(nameScope, ShellBackgroundAmbient, "ShellBackgroundAmbient");
        ShellBackgroundAmbient.Bind(AmbientEffectOverlay.RendererProperty, new Binding("AmbientRenderer"));
        host.Children.Add(ShellBackgroundAmbient);

        return host;
    }

    /// <summary>
    /// Two visibility gates must both be true before the panel shows: the outer host follows
    /// IsDockedPeekSectionActive, and the inner panel follows Peek.IsReferencePeekOpen. The close,
    /// undock and open-in-library events are routed to this window's OnShellTagPeek… handlers.
    /// </summary>
    private Panel BuildTagPeekHost(NameScope nameScope)
    {
        var host = new Panel { ZIndex = 5 };
        host.Bind(Grid.ColumnProperty, new Binding("Peek.Slot.TagPeekColumn"));
        host.Bind(IsVisibleProperty, new Binding("IsDockedPeekSectionActive"));

        var inner = new Panel();
        inner.Bind(IsVisibleProperty, new Binding("Peek.IsReferencePeekOpen"));
        host.Children.Add(inner);

        ShellTagPeekPanel = new TagPeekPanel();
        Register(nameScope, ShellTagPeekPanel, "ShellTagPeekPanel");
        ShellTagPeekPanel.Bind(DataContextProperty, new Binding("Peek"));
        ShellTagPeekPanel.CloseRequested += OnShellTagPeekCloseRequested;
        ShellTagPeekPanel.UndockRequested += OnShellTagPeekUndockRequested;
        ShellTagPeekPanel.OpenInLibraryRequested += OnShellTagPeekOpenInLibraryRequested;
        inner.Children.Add(ShellTagPeekPanel);

        return host;
    }

    /// <summary>
    /// Shares the IsDockedPeekSectionActive gate with the tag peek host, but takes its column from
    /// the edit session's slot. With TagPeekOpensInline set, the docked editor opens tag peeks
    /// inline.
    /// </summary>
    private static Panel BuildSceneEditorHost()
    {
        var host = new Panel { ZIndex = 5 };
        host.Bind(Grid.ColumnProperty, new Binding("EditSession.Slot.SceneEditorColumn"));
        host.Bind(IsVisibleProperty, new Binding("IsDockedPeekSectionActive"));

        var editor = new DockedSceneEditorHost();
        editor.Bind(DataContextProperty, new Binding("EditSession"));
        editor.TagPeekOpensInline = true;
        host.Children.Add(editor);

        return host;
    }

    /// <summary>
    /// At ZIndex 180 this page covers the shell, which is hidden anyway by the negated binding on
    /// the same IsStartupLandingVisible flag. The backup, integrity and splash layers can still
    /// draw over it.
    /// </summary>
    private Border BuildStartPage()
    {
        var page = new Border { ZIndex = 180 };
        page.Bind(IsVisibleProperty, new Binding("IsStartupLandingVisible"));
        BindResource(page, Border.BackgroundProperty, PageBackgroundKey);
        AutomationProperties.SetName(page, "Elvoro start page");

        // The card is capped at 580 wide. Horizontal padding of 34+34 and a 1-pixel border each
        // side leave at most 510 for content, which still fits the 420 minimum width of the
        // project rows.
        var card = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 580,
            Margin = new Thickness(32),
            Padding = new Thickness(34, 30, 34, 30),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 8 28 0 #40000000")
        };
        BindResource(card, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        BindResource(card, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        page.Child = card;

        var layout = new StackPanel { Spacing = 22 };
        card.Child = layout;

        var header = new StackPanel { Spacing = 6 };
        var mark = CreateBrandMark(56);
        mark.HorizontalAlignment = HorizontalAlignment.Center;
        header.Children.Add(mark);
        header.Children.Add(new TextBlock
        {
            Text = "Elvoro",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 36,
            FontWeight = FontWeight.Light
        });
        var subtitle = new TextBlock
        {
            Text = "Open an existing project or begin a new story.",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        BindResource(subtitle, TextBlock.ForegroundProperty, SecondaryTextKey);
        header.Children.Add(subtitle);
        layout.Children.Add(header);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 10
        };
        // Only the Open button gets the "accent" class, which marks it as the primary action
        // beside New project.
        var openButton = CreateIconButton("OpenProjectCommand", "IconOpen", "Open project");
        openButton.Classes.Add("accent");
        actions.Children.Add(openButton);
        actions.Children.Add(CreateIconButton("NewProjectCommand", "IconNewFile", "New project"));
        layout.Children.Add(actions);

        // Each section hides itself unless its Has… flag is true. The unsaved and recovered lists
        // differ only in their item template and source collection.
        layout.Children.Add(CreateRootlessSection(
            "HasUnfiledProjects",
            "Unsaved",
            "UnfiledProjects",
            new FuncDataTemplate<RootlessProjectItemViewModel>(BuildUnsavedProjectItem)));
        layout.Children.Add(CreateRootlessSection(
            "HasRecoveredProjects",
            "Recovered",
            "RecoveredProjects",
            new FuncDataTemplate<RootlessProjectItemViewModel>(BuildRecoveredProjectItem)));

        // Visibility is read once from SampleProjectCatalog.IsAvailable when the page is built,
        // not bound, so a later change in availability does not show or hide this row.
        var sampleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8,
            IsVisible = SampleProjectCatalog.IsAvailable
        };
        var sampleLabel = new TextBlock
        {
            Text = "Or explore a sample:",
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(sampleLabel, TextBlock.ForegroundProperty, SecondaryTextKey);
        sampleRow.Children.Add(sampleLabel);
        // The fixed CommandParameter is what OpenSampleCommand receives. The visible text and
        // automation name both come from the catalog's display name.
        var sampleButton = new Button
        {
            Content = SampleProjectCatalog.LandingSampleDisplayName,
            CommandParameter = "great-gatsby"
        };
        sampleButton.Bind(Button.CommandProperty, new Binding("OpenSampleCommand"));
        AutomationProperties.SetName(sampleButton, SampleProjectCatalog.LandingSampleDisplayName);
        sampleRow.Children.Add(sampleButton);
        layout.Children.Add(sampleRow);

        return page;
    }

    /// <summary>
    /// Topmost of the full-window covers at ZIndex 300, so it hides every page and dialog below it
    /// until IsWarmingUp turns false.
    /// </summary>
    private static Border BuildSplash()
    {
        var splash = new Border { ZIndex = 300 };
        splash.Bind(IsVisibleProperty, new Binding("IsWarmingUp"));
        BindResource(splash, Border.BackgroundProperty, PageBackgroundKey);

        var layout = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 18
        };
        splash.Child = layout;

        layout.Children.Add(CreateBrandMark(180));
        var title = new TextBlock
        {
            Text = "Elvoro",
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 44,
            FontWeight = FontWeight.Bold
        };
        BindResource(title, TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        layout.Children.Add(title);

        return splash;
    }

    /// <summary>
    /// Drawn over the shell and start page (ZIndex 200) with a scrim, so input under it is blocked
    /// while IsBackingUp is true.
    /// </summary>
    private static Border BuildBackupOverlay()
    {
        var overlay = new Border { ZIndex = 200 };
        overlay.Bind(IsVisibleProperty, new Binding("IsBackingUp"));
        BindResource(overlay, Border.BackgroundProperty, ScrimKey);

        var dialog = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(26, 20, 26, 20),
            BoxShadow = BoxShadows.Parse(DialogShadow)
        };
        BindResource(dialog, Border.BackgroundProperty, PageBackgroundKey);
        overlay.Child = dialog;

        var layout = new StackPanel { Spacing = 12, MinWidth = 180 };
        dialog.Child = layout;

        var caption = new TextBlock
        {
            Text = "Backing up…",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        caption.Classes.Add("header-stat");
        layout.Children.Add(caption);

        var progress = new ProgressBar();
        // Binding indeterminate mode to the same flag as visibility means the bar animates only
        // while the overlay is showing.
        progress.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsBackingUp"));
        layout.Children.Add(progress);

        return overlay;
    }

    /// <summary>
    /// At ZIndex 250 this sits above the backup overlay, so if both flags are true the failure
    /// message stays readable. Its two buttons are the only commands offered while the shell behind
    /// it is disabled.
    /// </summary>
    private static Border BuildIntegrityOverlay()
    {
        var overlay = new Border { ZIndex = 250 };
        overlay.Bind(IsVisibleProperty, new Binding("IsProjectUnsafe"));
        BindResource(overlay, Border.BackgroundProperty, ScrimKey);

        var dialog = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 520,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(26, 22, 26, 22),
            BoxShadow = BoxShadows.Parse(DialogShadow)
        };
        BindResource(dialog, Border.BackgroundProperty, PageBackgroundKey);
        overlay.Child = dialog;

        var layout = new StackPanel { Spacing = 14 };
        dialog.Child = layout;

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = "This project stopped after an internal consistency failure. Autosave and editing are disabled to protect the last good copy."
        };
        message.Classes.Add("body-primary");
        layout.Children.Add(message);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        var saveAs = new Button { Content = "Save As…" };
        saveAs.Bind(Button.CommandProperty, new Binding("SaveAsCommand"));
        buttons.Children.Add(saveAs);
        var restore = new Button { Content = "Reload / Restore Last Good Copy" };
        restore.Bind(Button.CommandProperty, new Binding("ReloadKnownGoodCommand"));
        buttons.Children.Add(restore);
        layout.Children.Add(buttons);

        return overlay;
    }

    /// <summary>
    /// Visibility is bound on a wrapper panel, so the view's own IsVisible stays free for the view
    /// to manage.
    /// </summary>
    private static Panel CreateViewHost(string visibilityPath, Control view)
    {
        var host = new Panel();
        host.Bind(IsVisibleProperty, new Binding(visibilityPath));
        host.Children.Add(view);
        return host;
    }

    /// <summary>
    /// Returns the same control so binding and construction fit in one expression.
    /// </summary>
    private static T WithDataContext<T>(T control, string path) where T : Control
    {
        control.Bind(DataContextProperty, new Binding(path));
        return control;
    }

    /// <summary>
    /// A 6-pixel edge bar, hidden and not hit-testable at start, so it never intercepts the pointer
    /// during a drag. The corner radius rounds only the inner edge: right corners for the left
    /// hint, left corners for the right hint.
    /// </summary>
    private static Border CreateDockHint(HorizontalAlignment alignment, CornerRadius cornerRadius)
    {
        var hint = new Border
        {
            ZIndex = 150,
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Stretch,
            Width = 6,
            CornerRadius = cornerRadius
        };
        var brush = new SolidColorBrush();
        // AccentPrimaryColor is bound to the Color of a new brush, so the hint tracks the resource
        // while still having a brush for Background.
        brush.Bind(SolidColorBrush.ColorProperty, hint.GetResourceObservable("AccentPrimaryColor"));
        hint.Background = brush;
        return hint;
    }

    /// <summary>
    /// The image is square at the requested size; Uniform keeps the bitmap's aspect ratio inside
    /// that box.
    /// </summary>
    private static Image CreateBrandMark(double size)
    {
        var image = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri(BrandMarkUri))),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
        // High-quality interpolation is applied because the same bitmap is drawn at different
        // sizes, 56 on the start page and 180 on the splash.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    /// <summary>
    /// One unsaved project on the start page: its name and when it was last edited, with Open,
    /// Save to Folder and Discard.
    /// </summary>
    private static Control BuildUnsavedProjectItem(RootlessProjectItemViewModel item, INameScope nameScope)
        => BuildRootlessProjectItem(
            nameof(RootlessProjectItemViewModel.Details),
            "Save to Folder…",
            "Save this unsaved project into a folder of its own");

    /// <summary>
    /// One recovered copy on the start page: its name and when it was last edited, with Open,
    /// Save to Folder and Discard.
    /// </summary>
    private static Control BuildRecoveredProjectItem(RootlessProjectItemViewModel item, INameScope nameScope)
        => BuildRootlessProjectItem(
            nameof(RootlessProjectItemViewModel.RecoveryDetails),
            "Save to Folder…",
            "Save this recovered copy into a folder of its own");

    /// <summary>
    /// Both project-item templates build their rows here and pass only the details path and
    /// tooltip. All bindings are relative to the item's RootlessProjectItemViewModel, which the
    /// data template sets as the row's DataContext.
    /// </summary>
    private static Control BuildRootlessProjectItem(string detailsPath, string moveLabel, string moveTip)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 2, 0, 2),
            MinWidth = 420
        };

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // Long titles and details are cut with an ellipsis, so the text column never pushes the
        // buttons out of the row.
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(RootlessProjectItemViewModel.Title)));
        text.Children.Add(title);
        var details = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        details.Bind(TextBlock.TextProperty, new Binding(detailsPath));
        BindResource(details, TextBlock.ForegroundProperty, SecondaryTextKey);
        text.Children.Add(details);
        row.Children.Add(text);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The buttons take the Auto column at their natural width, and the text gets whatever the
        // star column leaves.
        Grid.SetColumn(actions, 1);
        actions.Children.Add(CreateRowButton(nameof(RootlessProjectItemViewModel.OpenCommand), "Open", "Open this project"));
        actions.Children.Add(CreateRowButton(nameof(RootlessProjectItemViewModel.MoveToFolderCommand), moveLabel, moveTip));
        actions.Children.Add(CreateRowButton(nameof(RootlessProjectItemViewModel.DiscardCommand), "Discard", "Discard this project"));
        row.Children.Add(actions);

        return row;
    }

    /// <summary>
    /// The tip serves as both tooltip and automation name, so assistive tools read the longer
    /// description instead of the short label.
    /// </summary>
    private static Button CreateRowButton(string commandPath, string label, string tip)
    {
        var button = new Button { Content = label };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        ToolTip.SetTip(button, tip);
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>
    /// The label is set as the automation name because the button's content is a panel rather than
    /// plain text.
    /// </summary>
    private static Button CreateIconButton(string commandPath, string iconKey, string label)
    {
        var icon = new PhosphorIcon();
        BindResource(icon, PhosphorIcon.IconProperty, iconKey);

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = label });

        var button = new Button { Content = content };
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// The ItemsControl renders each item in itemsPath with the given template; the whole section,
    /// header included, hides through visibilityPath.
    /// </summary>
    private static StackPanel CreateRootlessSection(string visibilityPath, string header, string itemsPath, IDataTemplate itemTemplate)
    {
        var section = new StackPanel { Spacing = 8 };
        section.Bind(IsVisibleProperty, new Binding(visibilityPath));

        section.Children.Add(new TextBlock { Text = header, FontWeight = FontWeight.SemiBold });

        var items = new ItemsControl { ItemTemplate = itemTemplate };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        section.Children.Add(items);

        return section;
    }

    /// <summary>
    /// Binds to the resource observable instead of reading the value once, so the property picks up
    /// the resource when the control joins the tree and follows later changes such as a theme
    /// switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Sets Name as well as registering the element, so the control's own Name matches the scope
    /// entry. Each name is registered only once.
    /// </summary>
    private static void Register(NameScope nameScope, StyledElement element, string name)
    {
        element.Name = name;
        nameScope.Register(name, element);
    }
}
