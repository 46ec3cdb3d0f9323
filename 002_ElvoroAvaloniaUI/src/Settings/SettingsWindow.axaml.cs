/*
 * Hosts a tabbed settings window over a SettingsViewModel built from the injected services, with a
 * search box that jumps to individual settings. The constructor fills the shortcut row lists,
 * loads the markup, binds the view model and result list, builds a fixed search index, and may
 * preselect a tab by its header text. Each keystroke in the search box re-ranks every index entry
 * and refills SearchResults. Choosing a result selects its tab and posts the entry's Reveal action
 * to the UI dispatcher. Each shortcut row reads and writes one gesture property on the shared view
 * model.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Text.Spelling;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>
/// Dedicated, tabbed preferences window: one home for every user
/// preference, with Apply and Cancel.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    private static SettingsWindow? _openInstance;
    /// <summary>
    /// Created once in the constructor and used as the DataContext; the shortcut rows and the
    /// bug-report search entries also read it directly.
    /// </summary>
    private readonly SettingsViewModel _viewModel;
    private readonly IStatusNotificationService? _statusNotifications;
    private bool _committed;
    // Left-nav search over a curated index of settings across every tab,
    // built once when the window is created.
    private readonly List<SettingsSearchResult> _searchIndex = new();
    /// <summary>
    /// Bound as the ItemsSource of the results list; every change to the search text clears and
    /// refills it.
    /// </summary>
    internal ObservableCollection<SettingsSearchResult> SearchResults { get; } = new();
    /// <summary>
    /// Assigned in BuildGestureRows and empty until then; these plain properties raise no change
    /// notification when set.
    /// </summary>
    public IReadOnlyList<GestureRowItem> GeneralGestureRows { get; private set; } = [];
    public IReadOnlyList<GestureRowItem> EditorGestureRows { get; private set; } = [];
    public IReadOnlyList<GestureRowItem> CameraGestureRows { get; private set; } = [];

    public SettingsWindow(ProjectManager project, ISettingsService settings, IThemeService themeService, IMutationEvents mutationEvents, ISpellChecker spellChecker, LicenseService licenseService, ProjectLifecycleService projectLifecycle, string? initialTabHeader = null, IStatusNotificationService? statusNotifications = null)
    {
        _viewModel = new SettingsViewModel(project, settings, themeService, mutationEvents, spellChecker, licenseService, projectLifecycle);
        _statusNotifications = statusNotifications;
        // Runs before InitializeComponent so the three row lists are already filled when the
        // markup is loaded.
        BuildGestureRows();
        InitializeComponent();
        DataContext = _viewModel;
        // The named controls exist only after InitializeComponent, so this wiring must come after
        // it.
        SettingsSearchResultsList.ItemsSource = SearchResults;
        // Must follow InitializeComponent because it uses the named tabs and headings as reveal
        // targets.
        BuildSearchIndex();
        // Runs last, so a requested tab overrides whatever tab the markup selects by default.
        SelectInitialTab(initialTabHeader);
        FocusDismissal.AttachClickAway(this);
    }

    private void SelectInitialTab(string? header)
    {
        // A null or empty header keeps the markup's default tab.
        if (string.IsNullOrEmpty(header)) return;
        foreach (var item in SettingsNavTabs.Items)
        {
            // The match is exact and case-sensitive, and a tab whose header is not a string never
            // matches; the first match wins, and no match leaves the selection unchanged.
            if (item is TabItem ti && (ti.Header as string) == header)
            {
                SettingsNavTabs.SelectedItem = ti;
                return;
            }
        }
    }

    /// <summary>
    /// Filters the search index by the query; matching entries are listed
    /// with the closest match first.
    /// </summary>
    private void OnSettingsSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Surrounding spaces are ignored when matching. The clear button below checks the raw
        // text, so a query of "  " shows the clear button while the results panels stay hidden.
        var query = SettingsSearchBox.Text?.Trim() ?? string.Empty;
        SettingsSearchClearButton.IsVisible = !string.IsNullOrEmpty(SettingsSearchBox.Text);
        SearchResults.Clear();
        if (query.Length == 0)
        {
            SettingsSearchResultsPanel.IsVisible = false;
            SettingsSearchNoResults.IsVisible = false;
            return;
        }
        // MatchRank scores each entry against the query, and entries scoring 4 or more are
        // dropped. OrderBy is stable, so entries with equal rank keep the order in which
        // BuildSearchIndex added them.
        foreach (var result in _searchIndex
            .Select(entry => (Entry: entry, Rank: entry.MatchRank(query)))
            .Where(match => match.Rank < 4)
            .OrderBy(match => match.Rank)
            .Select(match => match.Entry))
        {
            SearchResults.Add(result);
        }
        SettingsSearchResultsPanel.IsVisible = true;
        // The results panel stays visible even when nothing matches, so the no-results message can
        // show inside it.
        SettingsSearchNoResults.IsVisible = SearchResults.Count == 0;
    }

    private void OnSettingsSearchClearClicked(object? sender, RoutedEventArgs e)
    {
        // Clearing the text raises the text-changed handler, which empties the results and hides
        // both panels; focus returns to the box so the user can type again.
        SettingsSearchBox.Clear();
        SettingsSearchBox.Focus();
    }

    private void OnSettingsSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape only clears the query, and marking it handled stops the key from going any
        // further.
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            SettingsSearchBox.Clear();
            e.Handled = true;
            return;
        }
        // Return activates the top-ranked result.
        if (e.Key != Avalonia.Input.Key.Return || SearchResults.Count == 0) return;
        // SearchResults[0] has the lowest rank, because the list was filled in rank order.
        ActivateSearchResult(SearchResults[0]);
        e.Handled = true;
    }

    private void OnSettingsSearchResultClicked(object? sender, RoutedEventArgs e)
    {
        // Each result button takes its entry as its DataContext; clicks from any other sender are
        // ignored.
        if (sender is Button { DataContext: SettingsSearchResult result })
            ActivateSearchResult(result);
    }

    /// <summary>
    /// Routes to the match's tab and reveals its section. Reveal is posted to the
    /// dispatcher so the tab change has laid out first.
    /// </summary>
    private void ActivateSearchResult(SettingsSearchResult result)
    {
        // result.Tab is the TabItem that was passed to AddSearchEntries for this entry.
        SettingsNavTabs.SelectedItem = result.Tab;
        Avalonia.Threading.Dispatcher.UIThread.Post(result.Reveal);
    }

    private void BuildSearchIndex()
    {
        // For each tab, the tab itself is the default target, and the first row has a null target,
        // so choosing that row reveals the whole tab. The order of these calls sets the tie order
        // of search results.
        AddSearchEntries("Writing", WritingTab, WritingTab,
            ("Writing", "Scene Draft typography, editor behaviour, and the personal dictionary.", null),
            ("Font", "Draft manuscript font family.", WritingFontHeading),
            ("Size", "Draft manuscript font size.", WritingSizeHeading),
            ("Game & screenplay tools", "Show speaker, dialogue, and screenplay/game-narrative elements in the formatting toolbar.", WritingScreenplayHeading),
            ("Autocorrect", "Correct common typos and capitalize sentences while typing.", WritingAutocorrectHeading),
            ("Personal dictionary", "Words taught to the spell-checker; changes save immediately.", WritingDictionaryHeading),
            ("Import personal dictionary", "Import one spell-check word per line from a plain-text .txt file.", WritingDictionaryHeading));
        AddSearchEntries("Appearance", AppearanceTab, AppearanceTab,
            ("Appearance", "Theme, backdrop, application font, motion, and canvas display.", null),
            ("Theme", "Application theme and light/dark presentation.", AppearanceThemeHeading),
            ("Backdrop", "Ambient canvas effect and intensity.", AppearanceBackdropHeading),
            ("Application font", "Font used by application chrome and read-only views.", AppearanceApplicationFontHeading),
            ("Motion", "Animate workspace layout changes.", AppearanceMotionHeading),
            ("Canvas display", "Workspace word counts and canvas grid dots.", AppearanceCanvasHeading));
        AddSearchEntries("Backups", BackupsTab, BackupsTab,
            ("Backups & saving", "Version-history backup location and health.", null),
            ("Version history", "Choose where automatic version-history backups are stored.", BackupsHistoryHeading),
            ("Backup health", "Inspect the most recent backup result.", BackupsHealthHeading));
        AddSearchEntries("Shortcuts", ShortcutsTab, ShortcutsTab,
            ("Shortcuts", "Keyboard gestures for general actions, editing, and camera navigation.", null),
            ("General", "Undo, redo, and Quick Open keyboard gestures.", ShortcutsGeneralHeading),
            ("Editor", "Link, formatting, and comment keyboard gestures.", ShortcutsEditorHeading),
            ("Camera & navigation", "Zoom and fit keyboard gestures.", ShortcutsCameraHeading));
        AddSearchEntries("Sections", SectionsTab, SectionsTab,
            ("Sections", "Choose which top-level areas appear in the main navigation.", null),
            ("Show in the main navigation", "Workspace, Corkboard, Map, Library, Analysis, Goals, Beta Reading, and Story.", SectionsNavigationHeading));
        // Several graph rows share AnalysisGraphHeading, so each of them reveals the same heading.
        AddSearchEntries("Analysis", AnalysisTab, AnalysisTab,
            ("Analysis", "Story layer names and co-occurrence graph settings.", null),
            ("Story layer names", "Names for the folder-depth layers used in story-position analysis.", AnalysisLayersHeading),
            ("Graph", "Animate links and tune graph edges, repulsion, cohesion, spacing, and contrast.", AnalysisGraphHeading),
            ("Maximum edges", "Limit the number of graph edges.", AnalysisGraphHeading),
            ("Node spread (repulsion)", "Distance between connected graph nodes.", AnalysisGraphHeading),
            ("Group separation (cohesion)", "Keep tag-type groups together.", AnalysisGraphHeading),
            ("Group spacing", "Distance between tag-type group anchors.", AnalysisGraphHeading),
            ("Edge contrast (gamma)", "Emphasize strong graph associations.", AnalysisGraphHeading));
        AddSearchEntries("License", LicenseTab, LicenseTab,
            ("License", "Activation status, key entry, and deactivation.", null),
            ("Status", "Current activation status and masked key.", LicenseStatusHeading),
            ("Lost key or need to reset activations?", "Open the license page for recovery and activation help.", LicenseRecoveryHeading),
            ("Upgrade for less", "Check the stored license key for a discounted current-version upgrade.", LicenseUpgradeHeading));
        // This is checked only once, when the window is built, so the bug-report entries depend on
        // the view model's state at that moment.
        if (_viewModel.IsBugReportingEnabled)
            AddSearchEntries("Bug report", BugReportTab, BugReportTab,
                ("Bug report", "Send a text-only beta diagnostic report.", null),
                ("What happened?", "Describe the problem without including manuscript text or personal information.", BugReportSummaryHeading),
                ("Action", "What action were you trying to do?", BugReportActionHeading),
                ("App section", "Which section of Elvoro were you using?", BugReportSectionHeading));
    }

    /// <summary>
    /// Adds one search index entry per row, each with its title and description.
    /// </summary>
    private void AddSearchEntries(
        string tabHeader,
        TabItem tab,
        Control defaultTarget,
        params (string Title, string Tag, Control? Target)[] entries)
    {
        // Entries are added in argument order, and the tuple's Tag becomes the description shown
        // for the result.
        foreach (var (title, tag, target) in entries)
        {
            // Fallback for a curated entry with no explicit target: the whole tab, so
            // e.g. the Shortcuts searches still land on the Shortcuts section.
            _searchIndex.Add(new SettingsSearchResult(tabHeader, title, tag, tab, target ?? defaultTarget));
        }
    }

    /// <summary>
    /// Builds the editable shortcut rows in three groups: general, editor and camera. Each group
    /// shows in its own section of the Shortcuts tab. A row is marked when its shortcut clashes with
    /// another or does not parse.
    /// </summary>
    private void BuildGestureRows()
    {
        // Each row takes the view model, its label, the gesture property name with a getter and
        // setter, the conflict property name, and a predicate that marks the row. The name strings
        // are not checked by the compiler, so keep them in step with the matching lambdas when
        // renaming.
        var vm = _viewModel;
        // Rows appear in the order they are listed, and each of the three groups shows in its own
        // section.
        GeneralGestureRows =
        [
            new(vm, "Undo", "UndoGesture", () => vm.UndoGesture, value => vm.UndoGesture = value, "UndoGestureConflict", () => vm.UndoGestureConflict || !vm.UndoGestureValid),
            new(vm, "Redo", "RedoGesture", () => vm.RedoGesture, value => vm.RedoGesture = value, "RedoGestureConflict", () => vm.RedoGestureConflict || !vm.RedoGestureValid),
            new(vm, "Quick open", "QuickOpenGesture", () => vm.QuickOpenGesture, value => vm.QuickOpenGesture = value, "QuickOpenGestureConflict", () => vm.QuickOpenGestureConflict || !vm.QuickOpenGestureValid)
        ];
        EditorGestureRows =
        [
            new(vm, "Link / Annotate", "LinkAnnotateGesture", () => vm.LinkAnnotateGesture, value => vm.LinkAnnotateGesture = value, "LinkAnnotateGestureConflict", () => vm.LinkAnnotateGestureConflict || !vm.LinkAnnotateGestureValid),
            new(vm, "Bold", "BoldGesture", () => vm.BoldGesture, value => vm.BoldGesture = value, "BoldGestureConflict", () => vm.BoldGestureConflict || !vm.BoldGestureValid),
            new(vm, "Italic", "ItalicGesture", () => vm.ItalicGesture, value => vm.ItalicGesture = value, "ItalicGestureConflict", () => vm.ItalicGestureConflict || !vm.ItalicGestureValid),
            new(vm, "Underline", "UnderlineGesture", () => vm.UnderlineGesture, value => vm.UnderlineGesture = value, "UnderlineGestureConflict", () => vm.UnderlineGestureConflict || !vm.UnderlineGestureValid),
            new(vm, "Strikethrough", "StrikethroughGesture", () => vm.StrikethroughGesture, value => vm.StrikethroughGesture = value, "StrikethroughGestureConflict", () => vm.StrikethroughGestureConflict || !vm.StrikethroughGestureValid),
            new(vm, "Add comment", "AddCommentGesture", () => vm.AddCommentGesture, value => vm.AddCommentGesture = value, "AddCommentGestureConflict", () => vm.AddCommentGestureConflict || !vm.AddCommentGestureValid)
        ];
        CameraGestureRows =
        [
            new(vm, "Zoom in", "ZoomInGesture", () => vm.ZoomInGesture, value => vm.ZoomInGesture = value, "ZoomInGestureConflict", () => vm.ZoomInGestureConflict || !vm.ZoomInGestureValid),
            new(vm, "Zoom out", "ZoomOutGesture", () => vm.ZoomOutGesture, value => vm.ZoomOutGesture = value, "ZoomOutGestureConflict", () => vm.ZoomOutGestureConflict || !vm.ZoomOutGestureValid),
            new(vm, "Zoom to 100%", "ResetViewGesture", () => vm.ResetViewGesture, value => vm.ResetViewGesture = value, "ResetViewGestureConflict", () => vm.ResetViewGestureConflict || !vm.ResetViewGestureValid),
            new(vm, "Zoom to fit", "FitGesture", () => vm.FitGesture, value => vm.FitGesture = value, "FitGestureConflict", () => vm.FitGestureConflict || !vm.FitGestureValid)
        ];
    }
}
