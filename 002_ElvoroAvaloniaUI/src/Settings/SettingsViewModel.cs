/*
 * Backs the settings dialog. When the dialog opens, the constructor copies each editable value
 * from a clone of the settings service's current record into an observable property. Change hooks
 * then either push a live preview through ISettingsService.Preview, directly or via a 100 ms
 * debouncer, or re-evaluate shortcut validity and clashes. Apply checks the shortcuts and the
 * visible-section rule, then assembles a complete UserSettings with BuildSettings plus per-field
 * overrides and saves it. Revert rebuilds that record from the opening clone and only previews it.
 * Dictionary edits go straight to the service, and a mutation subscription keeps the story-axis
 * rows current until Teardown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Shared;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Text;
using Elvoro.Rendering.Effects;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.Settings;

/// <summary>
/// Behind SettingsDialog. Sources every stored value from <see cref="ISettingsService.Current"/>,
/// flips its copy of the flow's <see cref="ThemeDefinition"/> / <see cref="AmbientEffectType"/>
/// references as the user changes the pickers (so the live preview tracks immediately), and
/// on Apply persists the draft + re-applies through the service. Cancel-style callers should
/// call <see cref="Revert"/> to put the visuals back where they were when the dialog opened.
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Coalesces bursts of changes into one PreviewLive call 100 ms after the last Poke. Apply and
    /// Revert stop it so a queued preview cannot land after they save or restore.
    /// </summary>
    private readonly DispatcherDebouncer _graphPreviewDebouncer;
    /// <summary>
    /// Font families installed when the dialog opened, compared case-insensitively. Used to drop
    /// saved and recent fonts that the machine no longer has.
    /// </summary>
    private readonly HashSet<string> _installedFontNames;
    private readonly IMutationEvents _mutationEvents;
    /// <summary>
    /// Handle for the mutation subscription made in the constructor. Teardown disposes it so layer
    /// rows stop being rebuilt once the dialog is gone.
    /// </summary>
    private readonly IDisposable _mutationSubscription;
    /// <summary>
    /// Theme active when the dialog opened. Revert re-applies it because choosing a theme applies
    /// it immediately through OnSelectedThemeChanged.
    /// </summary>
    private readonly ThemeDefinition _origTheme;
    private readonly ProjectManager _project;
    private readonly ISettingsService _settings;
    private readonly ProjectLifecycleService _projectLifecycle;
    /// <summary>
    /// Clone of the settings at open, with layer names normalised to the current layer count. It
    /// seeds every field and is Revert's source, and nothing after the constructor writes to it.
    /// </summary>
    private readonly UserSettings _snapshot;
    private readonly IThemeService _themeService;
    private readonly ISpellChecker _spellChecker;

    /// <summary>
    /// Each shortcut field holds the text as typed. Its attribute refreshes the matching Valid
    /// flag, and its change hook refreshes every conflict flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddCommentGestureValid))]
    private string _addCommentGesture;

    /// <summary>
    /// Set only when the settings service refuses to save in Apply. Apply clears it at the start of
    /// every attempt.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasApplyError))]
    private string? _applyErrorMessage;

    [ObservableProperty]
    private bool _animationsEnabled;

    [ObservableProperty]
    private bool _showWorkspaceWordCounts;

    [ObservableProperty]
    private bool _showCanvasGridDots;

    /// <summary>
    /// Each Show*Section flag is true when that section's name is absent from the hidden list.
    /// These flags have no change hook, so hiding a section takes effect only through Apply, and
    /// Apply refuses when all are false.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showWorkspaceSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showCorkboardSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showMapSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showLibrarySection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showAnalyticsSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showGoalsSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showBetaReadingSection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasVisibleShellSection))]
    private bool _showBooksSection;

    [ObservableProperty]
    private string _applicationFontFamily;

    /// <summary>
    /// Every change reruns ValidateBackupRoot. The resulting warning is advisory only: Apply never
    /// reads it and saves the trimmed path regardless.
    /// </summary>
    [ObservableProperty]
    private string _backupRoot;

    [ObservableProperty]
    private string? _backupRootValidationWarning;

    [ObservableProperty]
    private bool _autocorrectEnabled;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BoldGestureValid))]
    private string _boldGesture;

    /// <summary>
    /// Empty when the saved family is blank or not installed on this machine; Apply stores the
    /// empty value back.
    /// </summary>
    [ObservableProperty]
    private string _draftFontFamily;

    /// <summary>
    /// Unlike the other non-graph values, changes here go through the debounced preview rather than
    /// straight to PreviewLive.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DraftFontSizeDisplay))]
    private double _draftFontSize;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectIntensityDisplay))]
    private double _effectIntensity;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FitGestureValid))]
    private string _fitGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GraphClusterCohesionDisplay))]
    private double _graphClusterCohesion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GraphClusterSeedRadiusDisplay))]
    private double _graphClusterSeedRadius;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GraphEdgeWeightGammaDisplay))]
    private double _graphEdgeWeightGamma;

    [ObservableProperty]
    private bool _animateLinksGraphLayout;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GraphRepulsionDisplay))]
    private double _graphRepulsion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ItalicGestureValid))]
    private string _italicGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StrikethroughGestureValid))]
    private string _strikethroughGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LinkAnnotateGestureValid))]
    private string _linkAnnotateGesture;

    /// <summary>
    /// The graph-layout values are passed straight into BuildSettings, and each change pokes the
    /// debounced preview.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MaxGraphEdgesDisplay))]
    private int _maxGraphEdges;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(QuickOpenGestureValid))]
    private string _quickOpenGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RedoGestureValid))]
    private string _redoGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResetViewGestureValid))]
    private string _resetViewGesture;

    [ObservableProperty]
    private bool _screenplayToolsEnabled;

    /// <summary>
    /// The effect picker binds SelectedEffectIndex. The attribute keeps that index in step, and the
    /// change hook previews immediately.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedEffectIndex))]
    private AmbientEffectType _selectedEffect;

    /// <summary>
    /// Holds the definition object, not a name. It starts from the theme service's current theme
    /// rather than the stored ThemeName, and BuildSettings stores only its Name.
    /// </summary>
    [ObservableProperty]
    private ThemeDefinition _selectedTheme;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UnderlineGestureValid))]
    private string _underlineGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UndoGestureValid))]
    private string _undoGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomInGestureValid))]
    private string _zoomInGesture;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZoomOutGestureValid))]
    private string _zoomOutGesture;

    public string AppearanceDescription => "Choose the application colour theme and an optional atmospheric backdrop. " +
                                           "Changes preview live; Cancel restores what was active when this window opened.";

    public string BackdropDescription => "Renders a full-screen atmospheric overlay on top of the active pane.";

    public bool HasApplyError => ApplyErrorMessage != null;

    /// <summary>
    /// Read fresh from the lifecycle service on every get. The success time is converted to local
    /// time and shown with the short general date/time pattern.
    /// </summary>
    public string BackupHealthText
    {
        get
        {
            var lastSuccess = _projectLifecycle.LastBackupSuccessUtc;
            return lastSuccess == null
                ? "No backup has completed yet this session."
                : $"Last successful backup: {lastSuccess.Value.ToLocalTime():g}";
        }
    }

    /// <summary>
    /// Null when the lifecycle service has no failure reason, which is what makes HasBackupFailure
    /// false. If no failure time is set, that part of the text interpolates as empty.
    /// </summary>
    public string BackupFailureText => _projectLifecycle.LastBackupFailureReason is { } failureReason
        ? $"Current failure: {failureReason} (as of {_projectLifecycle.LastBackupFailureUtc?.ToLocalTime():g})"
        : null;

    public bool HasBackupFailure => BackupFailureText != null;

    public LicenseSettingsSectionViewModel LicenseSection { get; }

    public BugReportSectionViewModel BugReportSection { get; }

    [ObservableProperty]
    private string _newDictionaryWord = string.Empty;

    /// <summary>
    /// Never edited in place: LoadDictionaryWords rebuilds it from the service's current word list
    /// after every add, remove or successful import.
    /// </summary>
    public ObservableCollection<DictionaryWordRowVm> DictionaryWords { get; } = new();

    /// <summary>
    /// One row per story-axis layer depth. It is rebuilt on the UI thread whenever a mutation
    /// arrives.
    /// </summary>
    public ObservableCollection<AxisLayerNameRow> StoryAxisLayerNameRows { get; } = new();

    /// <summary>
    /// Assigned once in the constructor, so fonts installed while the dialog is open do not appear
    /// here.
    /// </summary>
    public IReadOnlyList<string> RecentDraftFontFamilies { get; private set; } = Array.Empty<string>();

    public SettingsViewModel(
        ProjectManager project,
        ISettingsService settings,
        IThemeService themeService,
        IMutationEvents mutationEvents,
        ISpellChecker spellChecker,
        LicenseService licenseService,
        ProjectLifecycleService projectLifecycle)
    {
        // Every dependency is required. The license service is only handed to the two section view
        // models, so it is null-checked but not stored.
        _project = project ?? throw new ArgumentNullException(nameof(project));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        _spellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
        ArgumentNullException.ThrowIfNull(licenseService);
        _projectLifecycle = projectLifecycle ?? throw new ArgumentNullException(nameof(projectLifecycle));
        LicenseSection = new LicenseSettingsSectionViewModel(licenseService);
        BugReportSection = new BugReportSectionViewModel(new BugReportService(licenseService));
        // Graph sliders and the draft font size poke this debouncer, so a drag produces one
        // preview instead of one per tick.
        _graphPreviewDebouncer = new DispatcherDebouncer(TimeSpan.FromMilliseconds(100), PreviewLive);

        var current = this._settings.Current;
        // The clone is taken before any preview can run, so it records the state Revert returns
        // to.
        _snapshot = current.Clone();
        _snapshot.StoryAxisLayerNames = StoryAxisLayerSettings.Normalize(current.StoryAxisLayerNames,
            CurrentStoryAxisLayerCount);
        // Captured before any picker change, because a theme change is applied immediately.
        _origTheme = _themeService.Current;

        // Backing fields are assigned directly, so the generated setters and their On...Changed
        // hooks do not run. No preview, theme application or conflict notification fires while the
        // dialog is being built.
        _undoGesture = _snapshot.UndoGesture;
        _redoGesture = _snapshot.RedoGesture;
        _quickOpenGesture = _snapshot.QuickOpenGesture;
        _zoomInGesture = _snapshot.ZoomInGesture;
        _zoomOutGesture = _snapshot.ZoomOutGesture;
        _resetViewGesture = _snapshot.ResetViewGesture;
        _fitGesture = _snapshot.FitGesture;
        _linkAnnotateGesture = _snapshot.LinkAnnotateGesture;
        _boldGesture = _snapshot.BoldGesture;
        _italicGesture = _snapshot.ItalicGesture;
        _underlineGesture = _snapshot.UnderlineGesture;
        _strikethroughGesture = _snapshot.StrikethroughGesture;
        _addCommentGesture = _snapshot.AddCommentGesture;
        _selectedEffect = _snapshot.AmbientEffect;
        _effectIntensity = _snapshot.AmbientEffectIntensity;
        _selectedTheme = _origTheme;
        _animationsEnabled = _snapshot.AnimationsEnabled;
        _showWorkspaceWordCounts = _snapshot.ShowWorkspaceWordCounts;
        _showCanvasGridDots = _snapshot.ShowCanvasGridDots;
        // Example: a normalised hidden list of ["Map"] gives ShowMapSection false and every other
        // Show flag true. The ordinal set means a name must match exactly.
        var hidden = ShellSectionCatalog.NormalizeHidden(_snapshot.ShellHiddenSections)
            .ToHashSet(StringComparer.Ordinal);
        _showWorkspaceSection = !hidden.Contains("Workspace");
        _showCorkboardSection = !hidden.Contains("Corkboard");
        _showMapSection = !hidden.Contains("Map");
        _showLibrarySection = !hidden.Contains("Library");
        _showAnalyticsSection = !hidden.Contains("Analytics");
        _showGoalsSection = !hidden.Contains("Goals");
        _showBetaReadingSection = !hidden.Contains("BetaReading");
        _showBooksSection = !hidden.Contains("Books");
        _backupRoot = _snapshot.BackupRoot;
        // Validating at open means a stored folder that has since vanished shows its warning
        // straight away.
        _backupRootValidationWarning = ValidateBackupRoot(_backupRoot);
        _maxGraphEdges = _snapshot.MaxGraphEdges;
        _graphRepulsion = _snapshot.GraphRepulsion;
        _graphClusterCohesion = _snapshot.GraphClusterCohesion;
        _graphClusterSeedRadius = _snapshot.GraphClusterSeedRadius;
        _graphEdgeWeightGamma = _snapshot.GraphEdgeWeightGamma;
        _animateLinksGraphLayout = _snapshot.AnimateLinksGraphLayout;
        BuildStoryAxisLayerNameRows(_snapshot.StoryAxisLayerNames, CurrentStoryAxisLayerCount);
        // Re-resolve against this load's enumeration and drop anything the host machine no longer has.
        _installedFontNames = new HashSet<string>(FontPickerControl.GetInstalledFontFamilyNames(), StringComparer.OrdinalIgnoreCase);
        // Example: recent ["Georgia", "georgia", "Gone Font"] with only Georgia installed gives
        // ["Georgia"]. The missing font is filtered out, and the case-insensitive Distinct keeps
        // the first spelling.
        RecentDraftFontFamilies = current.RecentDraftFonts
            .Where(_installedFontNames.Contains)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A saved application font that is blank or not installed becomes the empty string, the
        // same rule as the draft font below.
        var validAppFont = !string.IsNullOrEmpty(_snapshot.ApplicationFontFamily)
                           && _installedFontNames.Contains(_snapshot.ApplicationFontFamily);
        _applicationFontFamily = validAppFont ? _snapshot.ApplicationFontFamily : string.Empty;
        var validFont = !string.IsNullOrEmpty(_snapshot.DraftFontFamily)
                        && _installedFontNames.Contains(_snapshot.DraftFontFamily);
        _draftFontFamily = validFont ? _snapshot.DraftFontFamily : string.Empty;
        _draftFontSize = _snapshot.DraftFontSize;
        _screenplayToolsEnabled = _snapshot.ScreenplayToolsEnabled;
        _autocorrectEnabled = _snapshot.AutocorrectEnabled;
        // Fills DictionaryWords from _settings.Current rather than from the snapshot.
        LoadDictionaryWords();
        // Subscribes to every mutation kind. The callback may run off the UI thread, which is why
        // OnAfterMutation posts to the dispatcher.
        _mutationSubscription = _mutationEvents.Subscribe(MutationInterest.Everything, _ => OnAfterMutation());
    }

    public bool IsBugReportingEnabled => true;

    /// <summary>One visible, curated top-level shell section is required.</summary>
    public bool HasVisibleShellSection => ShowWorkspaceSection || ShowCorkboardSection || ShowMapSection
        || ShowLibrarySection || ShowAnalyticsSection || ShowGoalsSection || ShowBetaReadingSection
        || ShowBooksSection;

    /// <summary>
    /// Slider bounds for the view; this view model never clamps the values itself. The display
    /// rounds to a whole number, so 12.6 shows as "13".
    /// </summary>
    public double DraftFontSizeMin => 10;
    public double DraftFontSizeMax => 28;
    public string DraftFontSizeDisplay => DraftFontSize.ToString("0");

    /// <summary>
    /// Edge-count slider bounds; the display is the plain integer.
    /// </summary>
    public int MinGraphEdges => 20;
    public int MaxGraphEdgesLimit => 500;
    public string MaxGraphEdgesDisplay => MaxGraphEdges.ToString();

    public double GraphRepulsionMin => 1000;
    public double GraphRepulsionMax => 30000;
    public string GraphRepulsionDisplay => GraphRepulsion.ToString("0");

    /// <summary>
    /// Cohesion is shown to two decimals, so 0.1234 displays as "0.12".
    /// </summary>
    public double GraphClusterCohesionMin => 0;
    public double GraphClusterCohesionMax => 0.3;
    public string GraphClusterCohesionDisplay => GraphClusterCohesion.ToString("0.00");

    public double GraphClusterSeedRadiusMin => 0;
    public double GraphClusterSeedRadiusMax => 1000;
    public string GraphClusterSeedRadiusDisplay => GraphClusterSeedRadius.ToString("0");

    /// <summary>
    /// Gamma is shown to one decimal, so 2.37 displays as "2.4".
    /// </summary>
    public double GraphEdgeWeightGammaMin => 0.5;
    public double GraphEdgeWeightGammaMax => 4.0;
    public string GraphEdgeWeightGammaDisplay => GraphEdgeWeightGamma.ToString("0.0");

    /// <summary>Computed from the loaded project.</summary>
    private int CurrentStoryAxisLayerCount =>
        StoryAxisLayerSettings.CountLayers(_project.LibraryManager.StoryScenePosition);

    /// <summary>The trimmed draft for all rows, in depth order.</summary>
    private List<string> StoryAxisLayerNameSettings =>
        StoryAxisLayerSettings.Normalize(StoryAxisLayerNameRows.Select(row => row.Name.Trim()),
            CurrentStoryAxisLayerCount);

    /// <summary>
    /// The effect list depends on whether the selected theme is dark. EffectNames and
    /// SelectedEffectIndex therefore shift when the theme changes.
    /// </summary>
    private IReadOnlyList<AmbientEffectChoice> CurrentEffectChoices => AmbientEffectCatalog.ItemsFor(SelectedTheme.IsDark);

    public IReadOnlyList<string> EffectNames => CurrentEffectChoices.Select(item => item.Label).ToList();
    public IReadOnlyList<ThemeDefinition> AvailableThemes => _themeService.Available;

    /// <summary>
    /// The getter searches the theme's choice list for SelectedEffect and reports 0 when that
    /// effect is not offered. The setter ignores indexes outside the list, such as -1 from a
    /// cleared picker.
    /// </summary>
    public int SelectedEffectIndex
    {
        get
        {
            var choices = CurrentEffectChoices;
            for (var i = 0; i < choices.Count; i++)
                if (choices[i].Type == SelectedEffect)
                    return i;
            return 0;
        }
        set
        {
            var choices = CurrentEffectChoices;
            if (value >= 0 && value < choices.Count)
                SelectedEffect = choices[value].Type;
        }
    }

    /// <summary>
    /// Two fixed decimals, so 0.5 displays as "0.50".
    /// </summary>
    public string EffectIntensityDisplay => EffectIntensity.ToString("F2");

    /// <summary>
    /// Each Valid flag re-parses its field's current text on every read. The
    /// NotifyPropertyChangedFor attribute on that field raises the refresh.
    /// </summary>
    public bool UndoGestureValid => TryParse(UndoGesture);
    public bool RedoGestureValid => TryParse(RedoGesture);
    public bool QuickOpenGestureValid => TryParse(QuickOpenGesture);
    public bool ZoomInGestureValid => TryParse(ZoomInGesture);
    public bool ZoomOutGestureValid => TryParse(ZoomOutGesture);
    public bool ResetViewGestureValid => TryParse(ResetViewGesture);
    public bool FitGestureValid => TryParse(FitGesture);
    /// <summary>
    /// The camera and editor groups are combined so Apply can make a single check.
    /// </summary>
    private bool CameraGesturesValid => ZoomInGestureValid && ZoomOutGestureValid && ResetViewGestureValid && FitGestureValid;
    public bool LinkAnnotateGestureValid => TryParse(LinkAnnotateGesture);
    public bool BoldGestureValid => TryParse(BoldGesture);
    public bool ItalicGestureValid => TryParse(ItalicGesture);
    public bool UnderlineGestureValid => TryParse(UnderlineGesture);
    public bool StrikethroughGestureValid => TryParse(StrikethroughGesture);
    public bool AddCommentGestureValid => TryParse(AddCommentGesture);
    private bool EditorGesturesValid => LinkAnnotateGestureValid
                                        && BoldGestureValid && ItalicGestureValid && UnderlineGestureValid
                                        && StrikethroughGestureValid && AddCommentGestureValid;

    /// <summary>True when any two actions share a shortcut. Apply won't save while set.</summary>
    public bool HasGestureConflict => ConflictingValues().Count > 0;

    /// <summary>
    /// Example: Undo "Ctrl+Z" and Bold " ctrl+z" both normalise to the same case-insensitive key.
    /// The message becomes "Each action needs a unique shortcut: Undo and Bold both use Ctrl+Z."
    /// The key shown is the first spelling met in AllGestures order.
    /// </summary>
    public string? GestureConflictMessage
    {
        get
        {
            var conflicts = ConflictingValues();
            if (conflicts.Count == 0)
                return null;
            var groups = AllGestures()
                .Where(g => conflicts.Contains(Norm(g.Value)))
                .GroupBy(g => Norm(g.Value), StringComparer.OrdinalIgnoreCase)
                .Select(group => string.Join(" and ", group.Select(g => g.Label)) + " both use " + group.Key);
            return "Each action needs a unique shortcut: " + string.Join("; ", groups) + ".";
        }
    }

    /// <summary>
    /// Per-field flags for highlighting clashing boxes. Blank fields are never flagged.
    /// </summary>
    public bool UndoGestureConflict => IsConflicting(UndoGesture);
    public bool RedoGestureConflict => IsConflicting(RedoGesture);
    public bool QuickOpenGestureConflict => IsConflicting(QuickOpenGesture);
    public bool ZoomInGestureConflict => IsConflicting(ZoomInGesture);
    public bool ZoomOutGestureConflict => IsConflicting(ZoomOutGesture);
    public bool ResetViewGestureConflict => IsConflicting(ResetViewGesture);
    public bool FitGestureConflict => IsConflicting(FitGesture);
    public bool LinkAnnotateGestureConflict => IsConflicting(LinkAnnotateGesture);
    public bool BoldGestureConflict => IsConflicting(BoldGesture);
    public bool ItalicGestureConflict => IsConflicting(ItalicGesture);
    public bool UnderlineGestureConflict => IsConflicting(UnderlineGesture);
    public bool StrikethroughGestureConflict => IsConflicting(StrikethroughGesture);
    public bool AddCommentGestureConflict => IsConflicting(AddCommentGesture);

    /// <summary>
    /// Each row receives RemoveDictionaryWord as its callback, so removing from a row goes through
    /// the spell checker and then reloads this list.
    /// </summary>
    private void LoadDictionaryWords()
    {
        DictionaryWords.Clear();
        foreach (var w in _settings.Current.UserDictionaryWords)
            DictionaryWords.Add(new DictionaryWordRowVm(w, RemoveDictionaryWord));
    }

    /// <summary>
    /// An invalid entry returns silently and leaves the text in the box. On success the box clears
    /// and the rows reload from the settings service instead of being appended, so the list shows
    /// what the service holds.
    /// </summary>
    [RelayCommand]
    private void AddDictionaryWord()
    {
        if (!UserDictionarySpellChecker.TryValidateEntry(NewDictionaryWord, out var word))
            return;
        _spellChecker.AddToUserDictionary(word);
        NewDictionaryWord = string.Empty;
        LoadDictionaryWords();
    }

    /// <summary>
    /// Merges imported lines into the saved user word list. One blank or invalid line never fails
    /// the whole import: valid words land, duplicates (including ones in the file itself) are
    /// counted and skipped, and the caller reports the summary.
    /// </summary>
    internal DictionaryImportResult ImportDictionaryText(string text)
    {
        // Null throws. Empty text reads no lines, so it returns success with every count zero and
        // saves nothing.
        ArgumentNullException.ThrowIfNull(text);

        // Works on a clone of the service's current settings, not on this dialog's draft. An
        // import is saved at once, and Revert keeps it because BuildSettings copies
        // UserDictionaryWords from Current.
        var draft = _settings.Current.Clone();
        // Lookup keys for saved words, compared case-insensitively. Lines later in the same text
        // are added here too, so they are checked against each other as well.
        var existing = draft.UserDictionaryWords
            .Select(WordTokenizer.NormalizeForLookup)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var imported = 0;
        var duplicates = 0;
        var blank = 0;
        var invalid = 0;
        // StringReader splits on \n, \r\n and \r, so files with any of these line endings import
        // alike.
        using (var reader = new StringReader(text))
        {
            var isFirstLine = true;
            while (reader.ReadLine() is { } line)
            {
                // Files saved by some Windows editors start with a UTF-8 BOM that a UTF-8 text
                // read keeps as a character; strip it off the first line only.
                if (isFirstLine && line.StartsWith('\uFEFF'))
                    line = line[1..];
                isFirstLine = false;

                // Whitespace-only lines are counted as blank before validation, so they never
                // count as invalid.
                if (string.IsNullOrWhiteSpace(line))
                {
                    blank++;
                    continue;
                }

                if (!UserDictionarySpellChecker.TryValidateEntry(line, out var word))
                {
                    invalid++;
                    continue;
                }

                // Add returns false when the key is already present. Example: lines "apple", "",
                // "apple" with no saved "apple" give imported 1, blank 1, duplicates 1, assuming
                // "apple" validates.
                if (!existing.Add(WordTokenizer.NormalizeForLookup(word)))
                {
                    duplicates++;
                    continue;
                }

                // Stores the validated word itself, not its lookup key.
                draft.UserDictionaryWords.Add(word);
                imported++;
            }
        }

        // When nothing new was found, the method returns success without calling Apply, so a file
        // of only duplicates writes nothing.
        if (imported == 0)
            return new DictionaryImportResult(Succeeded: true, ImportedCount: 0, SkippedDuplicateCount: duplicates, SkippedBlankCount: blank, SkippedInvalidCount: invalid);
        // A failed save reports ImportedCount 0 because nothing landed, and the rows are left as
        // they were.
        if (!_settings.Apply(draft))
            return new DictionaryImportResult(Succeeded: false, ImportedCount: 0, SkippedDuplicateCount: duplicates, SkippedBlankCount: blank, SkippedInvalidCount: invalid);

        LoadDictionaryWords();
        return new DictionaryImportResult(Succeeded: true, ImportedCount: imported, SkippedDuplicateCount: duplicates, SkippedBlankCount: blank, SkippedInvalidCount: invalid);
    }

    [RelayCommand]
    private void RemoveDictionaryWord(string? word)
    {
        // Null or blank arguments are ignored; otherwise the row's word goes to the spell checker
        // and the list is reloaded.
        if (string.IsNullOrWhiteSpace(word))
            return;
        _spellChecker.RemoveFromUserDictionary(word);
        LoadDictionaryWords();
    }

    /// <summary>
    /// Builds one row per depth, padding missing names with the recommended default. Example: names
    /// ["Act"] with layerCount 3 gives "Act" at depth 0 and recommended names at depths 1 and 2.
    /// Names beyond layerCount are ignored.
    /// </summary>
    private void BuildStoryAxisLayerNameRows(IReadOnlyList<string> names, int layerCount)
    {
        StoryAxisLayerNameRows.Clear();
        for (var depth = 0; depth < layerCount; depth++)
        {
            var recommended = UserSettingsDefaults.StoryAxisLayerNameForDepth(depth, layerCount);
            var existing = depth < names.Count ? names[depth] : recommended;
            StoryAxisLayerNameRows.Add(new AxisLayerNameRow(depth, existing, recommended));
        }
    }

    /// <summary>
    /// Label/value pairs in display order; the labels appear in GestureConflictMessage. A new
    /// shortcut needs an entry here as well as its own conflict flag and a line in
    /// NotifyGestureConflicts.
    /// </summary>
    private IEnumerable<(string Label, string? Value)> AllGestures() => new[]
    {
        ("Undo", UndoGesture),
        ("Redo", RedoGesture),
        ("Quick open", QuickOpenGesture),
        ("Zoom in", ZoomInGesture),
        ("Zoom out", ZoomOutGesture),
        ("Zoom to 100%", ResetViewGesture),
        ("Zoom to fit", FitGesture),
        ("Link / Annotate", LinkAnnotateGesture),
        ("Bold", BoldGesture),
        ("Italic", ItalicGesture),
        ("Underline", UnderlineGesture),
        ("Strikethrough", StrikethroughGesture),
        ("Add comment", AddCommentGesture),
    };

    /// <summary>
    /// Null becomes empty and surrounding spaces are trimmed, so " Ctrl+Z" and "Ctrl+Z" compare
    /// equal.
    /// </summary>
    private static string Norm(string? gesture) => gesture?.Trim() ?? string.Empty;

    /// <summary>
    /// Empty values are dropped so blank fields never clash with each other. The rest are grouped
    /// case-insensitively, and any value used twice or more is returned. The set is rebuilt on
    /// every call, including once per conflict flag read.
    /// </summary>
    private HashSet<string> ConflictingValues() => AllGestures()
        .Select(g => Norm(g.Value))
        .Where(v => v.Length > 0)
        .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
        .Where(group => group.Count() > 1)
        .Select(group => group.Key)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Blank input short-circuits to false before the conflict set is built.
    /// </summary>
    private bool IsConflicting(string? value)
    {
        var norm = Norm(value);
        return norm.Length > 0 && ConflictingValues().Contains(norm);
    }

    /// <summary>
    /// Every conflict flag is raised on any shortcut edit, because one edit can create or clear a
    /// clash on a different field.
    /// </summary>
    private void NotifyGestureConflicts()
    {
        OnPropertyChanged(nameof(HasGestureConflict));
        OnPropertyChanged(nameof(GestureConflictMessage));
        OnPropertyChanged(nameof(UndoGestureConflict));
        OnPropertyChanged(nameof(RedoGestureConflict));
        OnPropertyChanged(nameof(QuickOpenGestureConflict));
        OnPropertyChanged(nameof(ZoomInGestureConflict));
        OnPropertyChanged(nameof(ZoomOutGestureConflict));
        OnPropertyChanged(nameof(ResetViewGestureConflict));
        OnPropertyChanged(nameof(FitGestureConflict));
        OnPropertyChanged(nameof(LinkAnnotateGestureConflict));
        OnPropertyChanged(nameof(BoldGestureConflict));
        OnPropertyChanged(nameof(ItalicGestureConflict));
        OnPropertyChanged(nameof(UnderlineGestureConflict));
        OnPropertyChanged(nameof(StrikethroughGestureConflict));
        OnPropertyChanged(nameof(AddCommentGestureConflict));
    }

    /// <summary>
    /// Assigning through the generated setters fires the validity and conflict notifications. Fit
    /// is set from a literal and the other three from UserSettingsDefaults. Undo, redo and quick
    /// open are reset by neither command.
    /// </summary>
    [RelayCommand]
    private void ResetCameraShortcuts()
    {
        ZoomInGesture = UserSettingsDefaults.ZoomInGesture;
        ZoomOutGesture = UserSettingsDefaults.ZoomOutGesture;
        ResetViewGesture = UserSettingsDefaults.ResetViewGesture;
        FitGesture = "Shift+D1";
    }

    [RelayCommand]
    private void ResetEditorShortcuts()
    {
        // Same setter path as the camera reset, covering the six editor shortcuts.
        LinkAnnotateGesture = UserSettingsDefaults.LinkAnnotateGesture;
        BoldGesture = UserSettingsDefaults.BoldGesture;
        ItalicGesture = UserSettingsDefaults.ItalicGesture;
        UnderlineGesture = UserSettingsDefaults.UnderlineGesture;
        StrikethroughGesture = UserSettingsDefaults.StrikethroughGesture;
        AddCommentGesture = UserSettingsDefaults.AddCommentGesture;
    }

    public bool Apply()
    {
        // Stop the pending graph preview so it can't push an uncommitted preview after this commit.
        _graphPreviewDebouncer.Stop();

        // Cleared first so a stale save error disappears even when validation then fails.
        ApplyErrorMessage = null;
        // Validation failures return false without an error message; the view shows them through
        // the Valid and conflict flags and HasVisibleShellSection.
        if (!UndoGestureValid || !RedoGestureValid || !QuickOpenGestureValid || !CameraGesturesValid || !EditorGesturesValid)
            return false;

        if (HasGestureConflict || !HasVisibleShellSection)
            return false;

        // BuildSettings takes the dialog's values for its parameters and Current's values for
        // everything else. The lines below then overwrite the remaining dialog-owned fields,
        // trimming the shortcuts.
        var s = BuildSettings(UndoGesture, RedoGesture, QuickOpenGesture,
            SelectedEffect, EffectIntensity, SelectedTheme,
            MaxGraphEdges, GraphRepulsion, GraphClusterCohesion, GraphClusterSeedRadius, GraphEdgeWeightGamma);

        s.ZoomInGesture = ZoomInGesture.Trim();
        s.ZoomOutGesture = ZoomOutGesture.Trim();
        s.ResetViewGesture = ResetViewGesture.Trim();
        s.FitGesture = FitGesture.Trim();
        s.LinkAnnotateGesture = LinkAnnotateGesture.Trim();
        s.BoldGesture = BoldGesture.Trim();
        s.ItalicGesture = ItalicGesture.Trim();
        s.UnderlineGesture = UnderlineGesture.Trim();
        s.StrikethroughGesture = StrikethroughGesture.Trim();
        s.AddCommentGesture = AddCommentGesture.Trim();
        s.ApplicationFontFamily = ApplicationFontFamily;
        s.DraftFontFamily = DraftFontFamily;
        s.DraftFontSize = DraftFontSize;
        s.ScreenplayToolsEnabled = ScreenplayToolsEnabled;
        s.AutocorrectEnabled = AutocorrectEnabled;
        s.AnimationsEnabled = AnimationsEnabled;
        s.AnimateLinksGraphLayout = AnimateLinksGraphLayout;
        s.ShowWorkspaceWordCounts = ShowWorkspaceWordCounts;
        s.ShowCanvasGridDots = ShowCanvasGridDots;
        // The hidden list is rebuilt from the checkboxes here, because PreviewLive never sends it.
        s.ShellHiddenSections = BuildHiddenShellSections();
        s.BackupRoot = BackupRoot.Trim();
        s.StoryAxisLayerNames = StoryAxisLayerNameSettings;
        // Called with the finished record and the chosen draft family, after DraftFontFamily has
        // been set on it.
        UserSettingsDefaults.PromoteRecentDraftFont(s, DraftFontFamily);

        // A refused save sets the user-facing message and returns before the theme is applied.
        if (!_settings.Apply(s))
        {
            ApplyErrorMessage = "Elvoro couldn't save these settings. Check that your user settings folder " +
                                "is writable, then try again.";
            return false;
        }

        // The theme is applied again only after a successful save; picking it already previewed
        // it.
        _themeService.Apply(SelectedTheme);
        return true;
    }

    public void Revert()
    {
        _graphPreviewDebouncer.Stop();

        // Every dialog-owned field comes from the snapshot. Fields the dialog does not own come
        // from Current through BuildSettings, so changes made while the dialog was open, such as
        // dictionary imports, survive a Revert.
        var s = BuildSettings(_snapshot.UndoGesture, _snapshot.RedoGesture, _snapshot.QuickOpenGesture,
            _snapshot.AmbientEffect, _snapshot.AmbientEffectIntensity, _origTheme,
            _snapshot.MaxGraphEdges, _snapshot.GraphRepulsion, _snapshot.GraphClusterCohesion,
            _snapshot.GraphClusterSeedRadius, _snapshot.GraphEdgeWeightGamma);
        s.ZoomInGesture = _snapshot.ZoomInGesture;
        s.ZoomOutGesture = _snapshot.ZoomOutGesture;
        s.ResetViewGesture = _snapshot.ResetViewGesture;
        s.FitGesture = _snapshot.FitGesture;
        s.LinkAnnotateGesture = _snapshot.LinkAnnotateGesture;
        s.BoldGesture = _snapshot.BoldGesture;
        s.ItalicGesture = _snapshot.ItalicGesture;
        s.UnderlineGesture = _snapshot.UnderlineGesture;
        s.StrikethroughGesture = _snapshot.StrikethroughGesture;
        s.AddCommentGesture = _snapshot.AddCommentGesture;
        s.ApplicationFontFamily = _snapshot.ApplicationFontFamily;
        s.DraftFontFamily = _snapshot.DraftFontFamily;
        s.DraftFontSize = _snapshot.DraftFontSize;
        s.ScreenplayToolsEnabled = _snapshot.ScreenplayToolsEnabled;
        s.AutocorrectEnabled = _snapshot.AutocorrectEnabled;
        s.AnimationsEnabled = _snapshot.AnimationsEnabled;
        s.AnimateLinksGraphLayout = _snapshot.AnimateLinksGraphLayout;
        s.ShowWorkspaceWordCounts = _snapshot.ShowWorkspaceWordCounts;
        s.ShowCanvasGridDots = _snapshot.ShowCanvasGridDots;
        // A new list, so the record does not share the snapshot's list instance.
        s.ShellHiddenSections = new List<string>(_snapshot.ShellHiddenSections);
        s.BackupRoot = _snapshot.BackupRoot;
        // Renormalised against the layer count as it is now, which mutations may have changed
        // since the dialog opened.
        s.StoryAxisLayerNames = StoryAxisLayerSettings.Normalize(_snapshot.StoryAxisLayerNames,
            CurrentStoryAxisLayerCount);
        // Uses the service's Preview rather than Apply, then puts the original theme back.
        _settings.Preview(s);
        _themeService.Apply(_origTheme);
    }

    /// <summary>
    /// Called by the dialog after Apply/Cancel so the mutation subscription
    /// stops receiving live pushes once the modal is gone.
    /// </summary>
    public void Teardown()
    {
        // Disposes the debouncer first so no queued preview fires, then ends the mutation
        // subscription.
        _graphPreviewDebouncer.Dispose();
        _mutationSubscription.Dispose();
    }

    /// <summary>
    /// Blank means the default location and gives no warning. An existing folder is tested by
    /// writing and deleting a zero-length file with a GUID in its name, so it cannot collide with
    /// existing files. IO, access and argument errors become a warning; other exceptions propagate.
    /// </summary>
    private static string? ValidateBackupRoot(string? backupRoot)
    {
        if (string.IsNullOrWhiteSpace(backupRoot))
            return null;
        if (!Directory.Exists(backupRoot))
            return "This folder doesn't exist yet. Choose an existing folder, or leave this blank to use the default location.";
        try
        {
            var probe = Path.Combine(backupRoot, $".elvoro-backup-root-check-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return "Elvoro can't write to this folder. Choose a different location.";
        }
    }

    private void PreviewGraphLive()
    {
        // Each Poke restarts the 100 ms wait, so a slider drag ends in one PreviewLive call after
        // the last change.
        _graphPreviewDebouncer.Poke();
    }

    private void PreviewLive()
    {
        // Shortcut fields are never taken from the dialog: undo, redo and quick open come from the
        // snapshot, and the rest come from Current through BuildSettings. Hidden sections and the
        // backup root likewise keep Current's values.
        var s = BuildSettings(_snapshot.UndoGesture, _snapshot.RedoGesture, _snapshot.QuickOpenGesture,
            SelectedEffect, EffectIntensity, SelectedTheme, MaxGraphEdges, GraphRepulsion,
            GraphClusterCohesion, GraphClusterSeedRadius, GraphEdgeWeightGamma);
        s.DraftFontFamily = DraftFontFamily;
        s.ApplicationFontFamily = ApplicationFontFamily;
        s.DraftFontSize = DraftFontSize;
        s.ScreenplayToolsEnabled = ScreenplayToolsEnabled;
        s.AutocorrectEnabled = AutocorrectEnabled;
        s.AnimationsEnabled = AnimationsEnabled;
        s.AnimateLinksGraphLayout = AnimateLinksGraphLayout;
        s.ShowWorkspaceWordCounts = ShowWorkspaceWordCounts;
        s.ShowCanvasGridDots = ShowCanvasGridDots;
        s.StoryAxisLayerNames = StoryAxisLayerNameSettings;
        _settings.Preview(s);
    }

    private UserSettings BuildSettings(string undoGesture, string redoGesture, string quickOpenGesture, AmbientEffectType effect, double intensity, ThemeDefinition? theme,
        int maxGraphEdges, double graphRepulsion, double graphClusterCohesion, double graphClusterSeedRadius, double graphEdgeWeightGamma)
    {
        // Any UserSettings member left out of this initializer gets its default value in every
        // Apply, Preview and Revert record. Only the three shortcut parameters are trimmed here,
        // and the theme must not be null.
        var existing = _settings.Current;
        return new UserSettings
        {
            UndoGesture = undoGesture.Trim(),
            RedoGesture = redoGesture.Trim(),
            QuickOpenGesture = quickOpenGesture.Trim(),
            ZoomInGesture = existing.ZoomInGesture,
            ZoomOutGesture = existing.ZoomOutGesture,
            ResetViewGesture = existing.ResetViewGesture,
            FitGesture = existing.FitGesture,
            LinkAnnotateGesture = existing.LinkAnnotateGesture,
            BoldGesture = existing.BoldGesture,
            ItalicGesture = existing.ItalicGesture,
            UnderlineGesture = existing.UnderlineGesture,
            StrikethroughGesture = existing.StrikethroughGesture,
            AddCommentGesture = existing.AddCommentGesture,
            AmbientEffect = effect,
            AmbientEffectIntensity = intensity,
            CandleColor = existing.CandleColor,
            ThemeName = theme!.Name,
            ApplicationFontFamily = existing.ApplicationFontFamily,
            AnimationsEnabled = existing.AnimationsEnabled,
            ShowWorkspaceWordCounts = existing.ShowWorkspaceWordCounts,
            ShowCanvasGridDots = existing.ShowCanvasGridDots,
            MaxGraphEdges = maxGraphEdges,
            GraphRepulsion = graphRepulsion,
            GraphClusterCohesion = graphClusterCohesion,
            GraphClusterSeedRadius = graphClusterSeedRadius,
            GraphEdgeWeightGamma = graphEdgeWeightGamma,
            AnimateLinksGraphLayout = existing.AnimateLinksGraphLayout,
            StoryAxisLayerNames = StoryAxisLayerSettings.Normalize(existing.StoryAxisLayerNames,
                CurrentStoryAxisLayerCount),
            DraftFontFamily = existing.DraftFontFamily,
            DraftFontSize = existing.DraftFontSize,
            TagBodyMeasure = existing.TagBodyMeasure,
            RecentDraftFonts = existing.RecentDraftFonts,
            RecentFiles = existing.RecentFiles,
            LastProjectPath = existing.LastProjectPath,
            BackupRoot = existing.BackupRoot,
            // Spelling has its own explicit Settings controls. Preserve them so these unchanged
            // Apply/Preview/Revert snapshots don't silently reset a user's dictionary.
            SpellCheckEnabled = existing.SpellCheckEnabled,
            UserDictionaryWords = existing.UserDictionaryWords,
            ScreenplayToolsEnabled = existing.ScreenplayToolsEnabled,
            AutocorrectEnabled = existing.AutocorrectEnabled,
            SmartTypographyEnabled = existing.SmartTypographyEnabled,
            DraftLineSpacing = existing.DraftLineSpacing,
            DraftFirstLineIndent = existing.DraftFirstLineIndent,
            DraftTypewriterEnabled = existing.DraftTypewriterEnabled,
            DraftFocusMeasure = existing.DraftFocusMeasure,
            DraftFocusDim = existing.DraftFocusDim,
            DraftFocusColumnBackground = existing.DraftFocusColumnBackground,
            DraftFocusEffect = existing.DraftFocusEffect,
            DraftCompanionPanelsInline = existing.DraftCompanionPanelsInline,
            DraftCompanionPanelsWindowed = existing.DraftCompanionPanelsWindowed,
            WriterPanelLayout = existing.WriterPanelLayout,
            WriterPanelBodySide = existing.WriterPanelBodySide,
            ReviewPanelSplit = existing.ReviewPanelSplit,
            EditorPanelSelections = existing.EditorPanelSelections,
            // Export defaults persist on the export dialog's Export action, independent of this
            // settings modal's Apply/Cancel flow; preserve them so opening and closing settings
            // (which rebuilds this whole snapshot) never silently drops them.
            ExportDefaults = existing.ExportDefaults,
            // No Settings-modal control exists for beta-sheet options; preserve them so the
            // sheet dialog's own saved preferences survive this modal's Apply/Cancel snapshot rebuild.
            BetaReaderSheetIncludeComments = existing.BetaReaderSheetIncludeComments,
            BetaReaderSheetNudgeUnanswered = existing.BetaReaderSheetNudgeUnanswered,
            BetaReaderSheetUnitKind = existing.BetaReaderSheetUnitKind,
            BetaReaderSheetFolderDepth = existing.BetaReaderSheetFolderDepth,
            BetaCommentsTreeWidth = existing.BetaCommentsTreeWidth,
            ShellNavigationOrder = existing.ShellNavigationOrder,
            ShellHiddenSections = existing.ShellHiddenSections,
            QuickOpenFilters = existing.QuickOpenFilters,
            LibraryNavigationOrder = existing.LibraryNavigationOrder,
            AnalyticsNavigationOrder = existing.AnalyticsNavigationOrder,
            TagPeekDockSide = existing.TagPeekDockSide,
            SceneEditorDockSide = existing.SceneEditorDockSide
        };
    }

    private List<string> BuildHiddenShellSections()
    {
        // Example: with only Map and Goals unchecked, the list is ["Map", "Goals"] before
        // NormalizeHidden.
        var hidden = new List<string>();
        if (!ShowWorkspaceSection)
            hidden.Add("Workspace");
        if (!ShowCorkboardSection)
            hidden.Add("Corkboard");
        if (!ShowMapSection)
            hidden.Add("Map");
        if (!ShowLibrarySection)
            hidden.Add("Library");
        if (!ShowAnalyticsSection)
            hidden.Add("Analytics");
        if (!ShowGoalsSection)
            hidden.Add("Goals");
        if (!ShowBetaReadingSection)
            hidden.Add("BetaReading");
        if (!ShowBooksSection)
            hidden.Add("Books");
        return ShellSectionCatalog.NormalizeHidden(hidden);
    }

    /// <summary>
    /// Hops to the UI thread. A mutation can publish from a worker context, and
    /// StoryAxisLayerNameRows is an ObservableCollection bound directly by the dialog.
    /// </summary>
    private void OnAfterMutation() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshStoryAxisLayerRows);

    private void RefreshStoryAxisLayerRows()
    {
        // Reads the rows' current text first, so names typed but not yet applied survive a
        // rebuild. If the layer count grew, rows beyond the list take recommended names.
        BuildStoryAxisLayerNameRows(StoryAxisLayerNameSettings, CurrentStoryAxisLayerCount);
    }

    /// <summary>
    /// A FormatException or an ArgumentException (Avalonia 12's answer to an unknown key name)
    /// counts as invalid; any other exception from KeyGesture.Parse propagates. The text is
    /// trimmed first to match how Apply stores it.
    /// </summary>
    private static bool TryParse(string text)
    {
        try
        {
            KeyGesture.Parse(text.Trim());
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every shortcut hook only refreshes conflict flags; the Valid flags refresh through the field
    /// attributes.
    /// </summary>
    partial void OnAddCommentGestureChanged(string value) => NotifyGestureConflicts();

    /// <summary>
    /// Toggles and font choices call PreviewLive directly, so they preview without the debounce
    /// delay.
    /// </summary>
    partial void OnAnimationsEnabledChanged(bool value) => PreviewLive();

    partial void OnShowWorkspaceWordCountsChanged(bool value) => PreviewLive();

    partial void OnShowCanvasGridDotsChanged(bool value) => PreviewLive();

    partial void OnApplicationFontFamilyChanged(string value) => PreviewLive();

    /// <summary>
    /// The warning is recomputed on every change, which runs the folder write probe again each
    /// time.
    /// </summary>
    partial void OnBackupRootChanged(string value) => BackupRootValidationWarning = ValidateBackupRoot(value);

    partial void OnAutocorrectEnabledChanged(bool value) => PreviewLive();

    partial void OnBoldGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnDraftFontFamilyChanged(string value) => PreviewLive();

    /// <summary>
    /// Draft font size shares the debounced path with the graph sliders.
    /// </summary>
    partial void OnDraftFontSizeChanged(double value) => PreviewGraphLive();

    partial void OnEffectIntensityChanged(double value) => PreviewLive();

    partial void OnFitGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnGraphClusterCohesionChanged(double value) => PreviewGraphLive();

    partial void OnGraphClusterSeedRadiusChanged(double value) => PreviewGraphLive();

    partial void OnGraphEdgeWeightGammaChanged(double value) => PreviewGraphLive();

    partial void OnAnimateLinksGraphLayoutChanged(bool value) => PreviewGraphLive();

    partial void OnGraphRepulsionChanged(double value) => PreviewGraphLive();

    partial void OnItalicGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnStrikethroughGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnLinkAnnotateGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnMaxGraphEdgesChanged(int value) => PreviewGraphLive();

    partial void OnQuickOpenGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnRedoGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnResetViewGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnScreenplayToolsEnabledChanged(bool value) => PreviewLive();

    partial void OnSelectedEffectChanged(AmbientEffectType value) => PreviewLive();

    partial void OnSelectedThemeChanged(ThemeDefinition value)
    {
        // Applies the theme immediately for live preview. Because the effect list depends on
        // IsDark, it then refreshes the names and index. SelectedEffect itself is kept, and its
        // index reports 0 if the new list lacks it.
        _themeService.Apply(value);
        OnPropertyChanged(nameof(EffectNames));
        OnPropertyChanged(nameof(SelectedEffectIndex));
    }

    partial void OnUnderlineGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnUndoGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnZoomInGestureChanged(string value) => NotifyGestureConflicts();

    partial void OnZoomOutGestureChanged(string value) => NotifyGestureConflicts();
}
