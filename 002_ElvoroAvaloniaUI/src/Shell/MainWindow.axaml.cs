/*
 * Hosts the main shell window and forwards its keyboard, pointer and activation input to the
 * MainWindowViewModel held as its data context. It also turns tag peek panel requests into
 * floating windows and runs the close sequence. Each handler reads the current view model through
 * DataContext and does nothing when it is not a MainWindowViewModel. OnDataContextChanged unhooks
 * the previous view model and settings service and then hooks the new one. WarmSectionsAsync steps
 * through every shell section and inner tab, yields to the dispatcher after each switch, and
 * finishes by returning to the workspace and fitting its camera.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Analytics.Views.Floating;
using Elvoro.AvaloniaUI.Analytics.Views.TagPeek;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.QuickOpen;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Writer;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindow : Window, IDockEdgeHintHost
{
    private static readonly TimeSpan MinimumSplashDuration = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Static logger shared by every instance; the close sequence logs only the exception type name
    /// through it.
    /// </summary>
    private static readonly ILogger<MainWindow> Log = AppLogging.CreateLoggerSafe<MainWindow>();
    /// <summary>
    /// Element that had focus just before quick open opened; set in OpenQuickOpen, then read and
    /// cleared in CloseQuickOpen.
    /// </summary>
    private IInputElement? _quickOpenReturnFocus;
    /// <summary>
    /// Built from the settings when a view model is attached and refreshed on settings changes;
    /// while null, the quick open and undo/redo shortcuts are skipped.
    /// </summary>
    private ShellShortcutGestures? _shortcutGestures;
    /// <summary>
    /// Kept so its Changed handler can be removed when the data context changes again.
    /// </summary>
    private ISettingsService? _shortcutSettingsService;

    /// <summary>
    /// Shell view model whose property changes are observed; unhooked whenever
    /// the data context changes.
    /// </summary>
    private MainWindowViewModel? _shellViewModel;

    public MainWindow()
    {
        InitializeComponent();

        // Tunnel routing lets the window see a key before the focused child does, so shortcuts and
        // the Escape cascade run first.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        // handledEventsToo makes pointer moves count as user activity even when a child control
        // has already handled them.
        AddHandler(InputElement.PointerMovedEvent, OnUserPointerActivity, RoutingStrategies.Tunnel,
            handledEventsToo: true);

        Activated += OnWindowActivated;
        Deactivated += OnWindowDeactivated;

        FocusDismissal.AttachClickAway(this);

        // Direct plus Bubble catches navigation raised on the window itself as well as navigation
        // bubbling up from descendants.
        AddHandler(EditorNavigation.NavigationRequestedEvent, OnShellSceneNavigationRequested, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    internal MainWindow(IThemeService themeService) : this()
    {
        ArgumentNullException.ThrowIfNull(themeService);
    }

    /// <summary>
    /// Shows the left or right edge hint for a floating window dragged near
    /// that screen edge.
    /// </summary>
    public void ShowDockEdgeHint(bool leftEdge)
    {
        DockHintLeft.IsVisible = leftEdge;
        DockHintRight.IsVisible = !leftEdge;
    }

    /// <summary>
    /// Hides both edge hints (no drag near an edge, or drag ended/cancelled).
    /// </summary>
    public void HideDockEdgeHint()
    {
        DockHintLeft.IsVisible = false;
        DockHintRight.IsVisible = false;
    }

    private void OnShellSceneNavigationRequested(object? sender, EditorNavigationRequestedEventArgs e)
    {
        // A request with no scene id, or one that arrives before a view model is attached, is left
        // unhandled.
        if (e.SceneId is not { } sceneId || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        vm.ShowScene(new Elvoro.Core.Ids.SceneId(sceneId));
        e.Handled = true;
    }

    private void OnShellTagPeekCloseRequested(object? sender, EventArgs e)
        => (DataContext as MainWindowViewModel)?.Peek.DismissTagPeek();

    private void OnShellTagPeekOpenInLibraryRequested(object? sender, EventArgs e)
        => (DataContext as MainWindowViewModel)?.Peek.RequestOpenInLibrary();

    private void OnShellTagPeekUndockRequested(object? sender, PanelUndockRequestedEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Bounds are captured relative to this window only when the sender is a control; otherwise
        // bounds are null and both scales are zero.
        var (bounds, scaleX, scaleY) = sender is Avalonia.Controls.Control control
            ? PanelUndock.CaptureBounds(control, this)
            : (null, 0, 0);

        // An open note peek takes precedence: only the note window is created, and the tag peek
        // branch below is skipped.
        if (vm.Peek.OpenNotePeek is { } notePeek)
        {
            var noteId = new Elvoro.Core.Ids.BackgroundNoteId(notePeek.Id);
            // The callback reopens the docked note peek for the same note id; an explicit screen
            // position from the request is preferred over the captured bounds.
            var notePeak = vm.Peek.WindowFactory.CreateBackgroundNoteReferenceWindow(
                notePeek, vm.Library.WriterService, () => vm.Peek.OpenNotePeekForNote(noteId),
                this, e.ScreenPosition ?? bounds, scaleX, scaleY);

            // The docked peek is dismissed only after its floating window has been created.
            vm.Peek.DismissTagPeek();
            // When the undock began as a drag, the pointer is handed over so the new window keeps
            // moving under it.
            if (e.DragPointer is { } notes)
            {
                PanelUndock.TryBeginMoveDrag(notePeak, notes);
            }
            return;
        }

        if (vm.Peek.OpenTagPeek is not { } peek)
        {
            return;
        }

        var tagId = Elvoro.Core.Ids.TagId.FromGuid(peek.Id);
        var floater = vm.Peek.WindowFactory.CreateTagPeekWindow(
            tagId, vm.Library, vm.Peek, this,
            e.ScreenPosition ?? bounds, scaleX, scaleY);

        vm.Peek.DismissTagPeek();
        if (e.DragPointer is { } pointer)
        {
            PanelUndock.TryBeginMoveDrag(floater, pointer);
        }
    }

    private void OnUserPointerActivity(object? sender, PointerEventArgs e)
    {
        (DataContext as MainWindowViewModel)?.NotifyUserInput();
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        (DataContext as MainWindowViewModel)?.NotifyWindowActivated();
    }

    private void OnWindowDeactivated(object? sender, EventArgs e)
    {
        (DataContext as MainWindowViewModel)?.NotifyWindowDeactivated();
    }

    /// <summary>
    /// Old subscriptions and panel bindings are cleared first, so a data context that is not a
    /// MainWindowViewModel leaves nothing attached to the previous objects.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_shellViewModel is not null)
        {
            _shellViewModel.PropertyChanged -= OnShellViewModelPropertyChanged;
        }

        _shellViewModel = null;
        if (_shortcutSettingsService is not null)
        {
            _shortcutSettingsService.Changed -= OnShortcutSettingsChanged;
        }
        _shortcutSettingsService = null;
        ShellTagPeekPanel.Navigator = null;
        ShellTagPeekPanel.Slot = null;
        if (DataContext is MainWindowViewModel viewModel)
        {
            _shellViewModel = viewModel;
            _shellViewModel.PropertyChanged += OnShellViewModelPropertyChanged;
            // Lets the view model obtain this window without holding a direct reference to it.
            viewModel.WindowResolver = () => this;
            BindShellTagPeek(viewModel);
            _shortcutSettingsService = viewModel.Settings;
            // Gestures start from the current settings snapshot and are kept up to date by
            // OnShortcutSettingsChanged.
            _shortcutGestures = new ShellShortcutGestures(viewModel.Settings.Current);
            _shortcutSettingsService.Changed += OnShortcutSettingsChanged;
        }
    }

    private void OnShellViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When the view model replaces its Peek object, the panel is rebound to the new navigator
        // and slot.
        if (e.PropertyName == nameof(MainWindowViewModel.Peek) && sender is MainWindowViewModel viewModel)
        {
            BindShellTagPeek(viewModel);
        }
    }

    private void BindShellTagPeek(MainWindowViewModel viewModel)
    {
        ShellTagPeekPanel.Navigator = viewModel.Peek;
        ShellTagPeekPanel.Slot = viewModel.Peek.Slot;
    }

    private void OnShortcutSettingsChanged(UserSettings settings)
    {
        _shortcutGestures?.Refresh(settings);
    }

    /// <summary>
    /// Prewarms the views of every section in the shell catalog so their first
    /// real visit does not pay a cold template, layout and paint cost, then
    /// returns to the workspace and frames it.
    /// </summary>
    internal async Task WarmSectionsAsync(MainWindowViewModel vm)
    {
        try
        {
            // Library, Analytics and Goals get dedicated warm-ups that also visit their inner
            // tabs; any other section is simply activated, followed by one layout yield.
            foreach (var (_, name, _, _, _) in ShellSectionCatalog.Items)
            {
                if (name == "Library")
                {
                    await WarmLibraryAsync(vm);
                    continue;
                }

                if (name == "Analytics")
                {
                    await WarmAnalyticsAsync(vm);
                    continue;
                }

                if (name == "Goals")
                {
                    await WarmGoalsAsync(vm);
                    continue;
                }

                vm.ActiveSection = name;
                await YieldForStartupLayoutAsync();
            }
        }
        finally
        {
            // Runs even if a warm-up throws, so the workspace is still shown and fitted before the
            // exception propagates.
            await FitStartupWorkspaceAsync(vm);
        }
    }

    private static async Task WarmLibraryAsync(MainWindowViewModel vm)
    {
        // Initialization happens before the categories are enumerated below.
        vm.Library.EnsureInitialized();
        vm.ActiveSection = "Library";
        // The active category is restored in finally, so the library ends up on the same category
        // it started on.
        var originalCategory = vm.Library.ActiveCategory;
        try
        {
            foreach (var category in vm.Library.Categories)
            {
                vm.Library.ActiveCategory = category;
                await YieldForStartupLayoutAsync();
            }
        }
        finally
        {
            vm.Library.ActiveCategory = originalCategory;
            await YieldForStartupLayoutAsync();
        }
    }

    /// <summary>
    /// Shows every Analytics pane once (each section with each of its inner tabs, as the guide
    /// addresses them) so their views are built before the writer first opens them; the section
    /// and tabs the writer had are restored afterwards.
    /// </summary>
    private static async Task WarmAnalyticsAsync(MainWindowViewModel vm)
    {
        var analytics = vm.Analytics;
        // All six indices are snapshotted so the finally block can put every pane back exactly as
        // it was.
        var original = (
            Section: analytics.ActiveSectionIndex,
            Arcs: analytics.ActiveArcsTabIndex,
            Presence: analytics.ActivePresenceTabIndex,
            Timelines: analytics.ActiveTimelinesTabIndex,
            Outcomes: analytics.ActiveOutcomesTabIndex,
            Manuscript: analytics.ActiveManuscriptTabIndex);
        vm.ActiveSection = "Analytics";

        try
        {
            // Sixteen panes are visited in total: section 0, four arcs tabs, two presence tabs,
            // three timelines tabs, three outcomes tabs (each under timelines tab 1), section 4,
            // and two manuscript tabs.
            await ShowAnalyticsPaneAsync(analytics, 0);
            for (var tab = 0; tab < 4; tab++)
                await ShowAnalyticsPaneAsync(analytics, 1, arcs: tab);
            for (var tab = 0; tab < 2; tab++)
                await ShowAnalyticsPaneAsync(analytics, 2, presence: tab);
            for (var tab = 0; tab < 3; tab++)
                await ShowAnalyticsPaneAsync(analytics, 3, timelines: tab);
            for (var tab = 0; tab < 3; tab++)
                await ShowAnalyticsPaneAsync(analytics, 3, timelines: 1, outcomes: tab);
            await ShowAnalyticsPaneAsync(analytics, 4);
            for (var tab = 0; tab < 2; tab++)
                await ShowAnalyticsPaneAsync(analytics, 5, manuscript: tab);
        }
        finally
        {
            // Every original index is passed back in, so any tab changed during the warm-up is
            // reset along with the section.
            await ShowAnalyticsPaneAsync(
                analytics,
                original.Section,
                original.Arcs,
                original.Presence,
                original.Timelines,
                original.Outcomes,
                original.Manuscript);
        }
    }

    /// <summary>
    /// Tab indices are set before the section index, so the section opens directly on the requested
    /// tab; a null argument leaves that tab unchanged.
    /// </summary>
    private static async Task ShowAnalyticsPaneAsync(
        AnalyticsViewModel analytics,
        int section,
        int? arcs = null,
        int? presence = null,
        int? timelines = null,
        int? outcomes = null,
        int? manuscript = null)
    {
        if (arcs is { } arcTab)
        {
            analytics.ActiveArcsTabIndex = arcTab;
        }

        if (presence is { } presenceTab)
        {
            analytics.ActivePresenceTabIndex = presenceTab;
        }

        if (timelines is { } timelineTab)
        {
            analytics.ActiveTimelinesTabIndex = timelineTab;
        }

        if (outcomes is { } outcomeTab)
        {
            analytics.ActiveOutcomesTabIndex = outcomeTab;
        }

        if (manuscript is { } manuscriptTab)
        {
            analytics.ActiveManuscriptTabIndex = manuscriptTab;
        }

        analytics.ActiveSectionIndex = section;
        await YieldForStartupLayoutAsync();
    }

    private static async Task WarmGoalsAsync(MainWindowViewModel vm)
    {
        var originalTab = vm.Analytics.ActiveGoalsTabIndex;
        vm.ActiveSection = "Goals";

        try
        {
            // Visits goals tabs 0, 1 and 2, and the original tab is restored afterwards.
            for (var tab = 0; tab < 3; tab++)
            {
                vm.Analytics.ActiveGoalsTabIndex = tab;
                await YieldForStartupLayoutAsync();
            }
        }
        finally
        {
            vm.Analytics.ActiveGoalsTabIndex = originalTab;
            await YieldForStartupLayoutAsync();
        }
    }

    private static async Task FitStartupWorkspaceAsync(MainWindowViewModel vm)
    {
        // The workspace gets two full background-then-render yields after becoming active before
        // zoom-to-fit runs.
        vm.ActiveSection = "Workspace";
        await YieldForStartupLayoutAsync();
        await YieldForStartupLayoutAsync();

        var camera = vm.Canvas.Camera;
        camera.ZoomToFitCommand.Execute(null);
        // Polls about once per 16 ms frame until the zoom animation ends, then yields once more so
        // the fitted view is rendered.
        while (camera.IsAnimating)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(16));
        }

        await YieldForStartupLayoutAsync();
    }

    /// <summary>
    /// Each InvokeAsync queues an empty action, and its await completes only once the dispatcher
    /// has worked down to that priority.
    /// </summary>
    private static async Task YieldForStartupLayoutAsync()
    {
        // Drain pending background layout work first, then wait for a render pass.
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Background);
        await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
    }

    protected override async void OnClosing(Avalonia.Controls.WindowClosingEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            base.OnClosing(e);
            return;
        }

        // No prompt is needed on this path: the backing-up flag is cleared and the base closing
        // logic lets the window close.
        if (vm.CanCloseImmediately || vm.HasApprovedUnsafeClose)
        {
            vm.IsBackingUp = false;
            base.OnClosing(e);
            return;
        }

        // Cancel must be set before the first await, because the closing arguments are read as
        // soon as this async void handler returns to its caller.
        e.Cancel = true;

        try
        {
            if (vm.IsProjectUnsafe)
            {
                // For an unsafe project, the close proceeds only if the user confirms; no save or
                // close request is made in that case.
                if (await vm.ConfirmUnsafeCloseAsync(this))
                {
                    QueueApprovedClose();
                }
                return;
            }

            if (vm.NeedsCloseSave)
            {
                vm.IsBackingUp = true;
                // Let the Backing up... overlay paint before any async save or backup kicks off.
                await Dispatcher.UIThread.InvokeAsync(static () => { }, DispatcherPriority.Render);
            }

            // KeepOpen leaves the window open with the overlay cleared; any other result clears
            // the overlay and queues the close.
            var result = await vm.RequestCloseAsync(this);
            if (result == ProjectTransitionResult.KeepOpen)
            {
                vm.IsBackingUp = false;
                return;
            }

            vm.IsBackingUp = false;
            QueueApprovedClose();
        }
        catch (Exception ex)
        {
            vm.IsBackingUp = false;
            // The close was already cancelled, so without this handler a failure in
            // the close sequence would keep the project open with no signal.
            Log.LogError("Window close sequence failed ({ExceptionType})", ex.GetType().Name);

            // A failure while showing the notice is itself logged, so the exception does not
            // escape this async void handler.
            try
            {
                await MessageDialog.NoticeAsync(
                    this,
                    "Couldn't Close",
                    "Something went wrong while closing. Your project stayed open. Try File → Save, then close again.",
                    MessageTone.Warning,
                    "OK");
            }
            catch (Exception noticeEx)
            {
                Log.LogError("Close-failure dialog could not be shown ({ExceptionType})", noticeEx.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Posting at Background priority runs Close after the current handler has returned, which
    /// raises OnClosing again.
    /// </summary>
    private void QueueApprovedClose()
        => Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);

    /// <summary>
    /// Checks run in a fixed order: Escape closes quick open, then the quick open gesture, then the
    /// Escape cascade, then the text-input yield, and finally undo/redo.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        // Every key press counts as user input, even when no branch below handles it.
        vm.NotifyUserInput();

        if (e.Key == Key.Escape && vm.IsQuickOpenOpen)
        {
            CloseQuickOpen(vm);
            e.Handled = true;
            return;
        }

        // The gesture opens quick open only while it is closed; pressing it again while open falls
        // through to the later checks.
        if (!vm.IsQuickOpenOpen && _shortcutGestures is { QuickOpen: var quickOpen } && quickOpen.Matches(e))
        {
            OpenQuickOpen(vm);
            e.Handled = true;
            return;
        }

        // The cascade receives the edit session and reference peek states together with their
        // dismiss actions, and the key is marked handled only when it returns true.
        if (e.Key == Key.Escape && FocusDismissal.RunEscCascade(
                this,
                vm.EditSession.IsOpen, vm.EditSession.Dismiss,
                vm.Peek.IsReferencePeekOpen, vm.Peek.DismissTagPeek))
        {
            e.Handled = true;
            return;
        }

        // Ctrl+Z / Ctrl+Shift+Z route through the active section's command
        // manager. Yield while a text input owns key routing: TextEditor, TextBox,
        // and NumericUpDown all own their native undo stacks, so
        // section undo must not also fire on the same chord.
        if (FocusDismissal.IsTextInputFocused(this))
        {
            return;
        }

        if (_shortcutGestures is not { } shortcuts)
        {
            return;
        }

        // Undo is tested before redo, so a chord that matches both runs undo.
        if (shortcuts.Undo.Matches(e))
        {
            vm.ActiveUndoCommand?.Execute(null);
            e.Handled = true;
        }
        else if (shortcuts.Redo.Matches(e))
        {
            vm.ActiveRedoCommand?.Execute(null);
            e.Handled = true;
        }
    }

    private void OpenQuickOpen(MainWindowViewModel vm)
    {
        // Focus is read before opening but stored only if opening succeeds, so a failed open
        // leaves the previous return target untouched.
        var focused = FocusManager?.GetFocusedElement();
        if (!vm.TryOpenQuickOpen())
        {
            return;
        }

        _quickOpenReturnFocus = focused;
        // Focusing the search box is deferred until the current key event has finished.
        Dispatcher.UIThread.Post(() => QuickOpenOverlayControl.FocusSearchBox());
    }

    private void CloseQuickOpen(MainWindowViewModel vm)
    {
        vm.CloseQuickOpen();
        var returnFocus = _quickOpenReturnFocus;
        _quickOpenReturnFocus = null;
        // Focus returns to the saved control only while it is still effectively visible; otherwise
        // the window itself takes focus.
        if (returnFocus is Avalonia.Controls.Control control && control.IsEffectivelyVisible)
        {
            control.Focus();
            return;
        }

        Focus();
    }
}
