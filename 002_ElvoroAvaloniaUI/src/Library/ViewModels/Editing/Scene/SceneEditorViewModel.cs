using System.Collections.ObjectModel;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Beats;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Project.Undo;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.Defaults.DefaultTags;
using Elvoro.AppDomain.Metrics;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Support.Enums;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace.Items.Scenes.Presentation;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;
using Elvoro.AvaloniaUI.Library.ViewModels.ViewState;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shared.Consequences;
using Elvoro.AvaloniaUI.Text;
using Elvoro.AvaloniaUI.Text.Editor;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.Commands.AppDomain.Beats;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Commands.AppDomain.Metrics;
using Elvoro.Commands.AppDomain.Workspace.Scenes.Potentials;
using Elvoro.Commands.AppDomain.Workspace.Scenes.SceneData;
using Elvoro.Commands.AppDomain.Library.StoryPosition;
using Elvoro.Core.CommandCore;
using Elvoro.Core.DomainLogic.Scenes;
using Elvoro.Core.DomainLogic.OrchestratorMutation.ContiguousOrchestrators;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Lists;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Support.Enums;
using Elvoro.Rendering;
using Elvoro.VisualCore.Text;
using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

/// <summary>
/// The <see cref="IEditorViewModel"/> for a scene master pane — the configurable
/// scene editor described in Scene_Layout_Initiation_Brief. The pane hosts a
/// header, a tabbed body, and a fixed footer; which tabs appear, the default
/// caret target, and the rich-text controls are persisted UI state
/// (<see cref="SceneLayout"/>), independent of the scene's data.
/// <para/>
/// Tabs are always constructed. The Draft tab carries the rich body editor and
/// annotations; its entries are the beats, as <see cref="BeatEditorViewModel"/>.
/// The Summary and Notes tabs carry the scene's manual synopsis and planning text.
/// Metrics, Markers, and Consequences mount the shared section controls (the
/// same ones the project editor hosts) against the scene's per-item definitions
/// and assigned markers.
/// </summary>
public partial class SceneEditorViewModel : EditorHistoryViewModelBase, ICommittable, IReorderTarget, ISceneReadPresentation, IEditorViewStateOwner
{
    private readonly Func<Guid, bool?> _getExpansion;
    private readonly LibraryDefinitionResolver _definitions;
    private readonly LibraryManager _library;
    private readonly RecycleBin _libraryRecycleBin;
    private readonly MarkerRegistry _markerRegistry;
    private readonly MetricRegistry _metricRegistry;
    private readonly Action<Guid, bool> _recordExpansion;
    private readonly TagRegistry _registry;
    private readonly SceneData _scene;
    private readonly Func<Guid, string> _tagSubfolder;
    private readonly WorkspaceManager _workspace;
    private readonly Func<Command, CommandResult> _executeScenePlacementCommand;
    private readonly Func<Command, CommandResult> _executeWorkspaceCommand;
    private readonly Action<SceneId> _navigateToScene;
    private readonly DraftDocumentStore _documentStore;
    private readonly ISceneFeedbackSource _readerFeedbackSource;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnScreenText))]
    private bool _onScreen;
    private bool _restoreWriteModeWhenWriterCloses;
    [ObservableProperty]
    private bool _isOpenElsewhere;
    [ObservableProperty]
    private BeatEditorViewModel? _selectedEventBeat;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PovName), nameof(PovColorHex), nameof(PovIconImage), nameof(PovIconGlyph), nameof(PovIconWeight))]
    private PovChoice? _selectedPov;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlanBody), nameof(ShowRenderedBody))]
    private bool _showReadView;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlanMode), nameof(ShowPlanBody), nameof(ShowRenderedBody))]
    private bool _showWriteMode;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private SceneStatus _status;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayTitle), nameof(TitleDraft))]
    private string _title;
    [ObservableProperty]
    private SceneMetricKeyPickerChoice? _pickedMetricKey;
    [ObservableProperty]
    private SceneMarkerPickerChoice? _pickedMarker;
    [ObservableProperty]
    private BackgroundNoteChoice? _selectedNoteToAttach;
    [ObservableProperty]
    private PotentialSceneChoice? _selectedPotentialScene;

    /// <param name="executeScenePlacementCommand">
    /// Executes an OnScreen relocation through the Library root history because
    /// the scene may transfer between top-level story and off-screen trees.
    /// </param>
    /// <param name="executeWorkspaceCommand">
    /// Executes potential-scene mutations through the cross-tree Workspace
    /// history that owns their paired content-root transition.
    /// </param>
    /// <param name="draftDocumentStore">
    /// The app-session text-document cache a pane pass injects, so a reopened
    /// editor — or an opening Writer — reuses the document. Optional only at
    /// the seam's own edges (tests); the property workspace always injects.
    /// </param>
    /// <param name="definitions">
    /// The most-local live definition view for editable scenes that remain in
    /// Potentials or materially survive in the Recycle Bin. Reorder-only editors
    /// may resolve explicit missing-definition states for their current rows.
    /// </param>
    public SceneEditorViewModel(
        SceneData scene,
        TagRegistry registry,
        ISettingsService settings,
        IThemeService themeService,
        IMutationEvents mutationEvents,
        IWriterService writerService,
        IWindowFactory windowFactory,
        ISpellChecker spellChecker,
        AmbientRenderer ambientRenderer,
        MetricRegistry? metricRegistry = null,
        Func<Guid, bool?>? getExpansion = null,
        Action<Guid, bool>? recordExpansion = null,
        Func<Guid, string>? tagSubfolder = null,
        MarkerRegistry? markerRegistry = null,
        EditorViewState? viewState = null,
        CommandManager? history = null,
        LibraryManager? library = null,
        WorkspaceManager? workspace = null,
        Func<Command, CommandResult>? executeScenePlacementCommand = null,
        Func<Command, CommandResult>? executeWorkspaceCommand = null,
        Action<SceneId>? navigateToScene = null,
        DraftDocumentStore? draftDocumentStore = null,
        Func<string, TagType, TagId?>? createTag = null,
        IStatusNotificationService? statusNotifications = null,
        RecycleBin? libraryRecycleBin = null,
        LibraryDefinitionResolver? definitions = null,
        ISceneFeedbackSource? readerFeedbackSource = null)
        : base(mutationEvents, history)
    {
        _scene = scene;
        _registry = registry;
        _metricRegistry = metricRegistry;
        _markerRegistry = markerRegistry;
        _getExpansion = getExpansion;
        _recordExpansion = recordExpansion;
        _tagSubfolder = tagSubfolder;
        _library = library;
        _libraryRecycleBin = libraryRecycleBin;
        // An injected resolver wins. Otherwise one is built from the library and recycle bin, and
        // with no library there is no resolver at all.
        _definitions = definitions
            ?? (library is null ? null : new LibraryDefinitionResolver(library, libraryRecycleBin));
        _workspace = workspace;
        _executeScenePlacementCommand = executeScenePlacementCommand;
        _executeWorkspaceCommand = executeWorkspaceCommand;
        _navigateToScene = navigateToScene;
        ViewState = viewState;
        _title = scene.Title;
        _onScreen = scene.OnScreen;
        _status = scene.Status;
        // The required services fail fast at construction, so every later use may assume they are
        // present.
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        ThemeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        MutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        WriterService = writerService ?? throw new ArgumentNullException(nameof(writerService));
        WindowFactory = windowFactory ?? throw new ArgumentNullException(nameof(windowFactory));
        SpellChecker = spellChecker ?? throw new ArgumentNullException(nameof(spellChecker));
        StatusNotifications = statusNotifications;
        // Without an injected store, a private cache is used, and documents are then not shared
        // with other editors.
        _documentStore = draftDocumentStore ?? new DraftDocumentStore();
        SummaryEditor = new TextEditorViewModel(
            new PlainAnnotatedText(() => _scene.Summary, value => _scene.Summary = value),
            registry, ExecuteTransientCommand, settings,
            mutationEvents, spellChecker, TextEditorCapabilities.None,
            statusNotifications);
        NotesEditor = new NotesEditorViewModel(_scene, registry, ExecuteTransientCommand,
            settings, mutationEvents, spellChecker, statusNotifications);
        // Rebroadcast each surface's resolved display text so the shared
        // highlight, footer word count, and anything else already subscribed
        // to SummaryText / NotesText keep updating unchanged now that the
        // plain variants hang off the surface contract.
        SummaryEditor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TextEditorViewModel.DisplayText))
                OnPropertyChanged("SummaryText");
        };
        NotesEditor.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(NotesEditorViewModel.EditorText))
                OnPropertyChanged("NotesText");
        };
        // The draft receives the history as a getter, so it always executes against whichever
        // history is active at call time.
        Draft = new DraftPaneViewModel(scene, registry, ExecuteNonBeatCommand, ExecuteTransientCommand,
            () => ActiveHistory, settings, themeService, mutationEvents,
            writerService, windowFactory, spellChecker, ambientRenderer, viewState,
            _documentStore, createTag, statusNotifications, NotifyHistoryChanged, library, libraryRecycleBin);
        // Both back-references are set before any event wiring, so draft callbacks can reach this
        // editor.
        Draft.SceneEditor = this;
        Draft.OwningEditor = this;
        Draft.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DraftPaneViewModel.DisplayText))
                OnPropertyChanged("ManuscriptText");
            if (e.PropertyName == nameof(DraftPaneViewModel.DisplayRuns))
                OnPropertyChanged("ManuscriptRuns");
        };
        Draft.AnnotationsChanged += () => OnPropertyChanged("ManuscriptAnnotations");

        BuildPovChoices();
        // Without a library the consequences picker gets an empty outcome registry, so no outcomes
        // are offered.
        var outcomeRegistry = _library?.OutcomeRegistry ?? new OutcomeRegistry();
        // Outcome lookups prefer the definition resolver, which also covers definitions outside
        // the live registry.
        Func<OutcomeId, Outcome?> resolveOutcome = _definitions is null
            ? outcomeRegistry.FindById
            : _definitions.FindOutcome;
        // The one shared Consequences list section, over this scene's structured
        // consequences. OutcomeData references the shared Library catalogue, so
        // the EDIT picker's options live objects can and must come from it; the
        // DOMAIN always carries only the OutcomeId reference. Tag and Character
        // values resolve against this scene's editor-local tag registry, like
        // every other tag consumer here; only an Outcome is library-owned.
        ConsequencesSection = new ConsequencesSectionVm(
            () => _scene.Consequences.Items,
            _registry,
            outcomeRegistry,
            consequence => ExecuteSceneCommand(new AddSceneConsequenceCommand(() => _scene, resolveOutcome, consequence)),
            consequenceId => ExecuteSceneCommand(new RemoveSceneConsequenceCommand(_scene, consequenceId)),
            (consequenceId, replacement) => ExecuteSceneCommand(new EditSceneConsequenceCommand(
                () => _scene, resolveOutcome, consequenceId, replacement)),
            definitions: _definitions,
            removeMany: consequenceIds => ExecuteSceneCommand(new RemoveSceneConsequenceCommand(
                _scene, consequenceIds)),
            canReorder: CanReorderConsequence,
            reorder: ReorderConsequence);
        ConsequencesSection.PropertyChanged += (_, change) =>
        {
            // Feedback derives from the section's own HasEntries; rebroadcast so
            // consumers bound to the scene containing the section (or to single
            // areas within it) see the applicable→not-applicable transition.
            if (change.PropertyName == nameof(ConsequencesSectionVm.HasEntries))
                OnPropertyChanged("HasConsequences");
        };
        _readerFeedbackSource = readerFeedbackSource;
        if (readerFeedbackSource is not null)
        {
            ReaderFeedback = new SceneReaderFeedbackViewModel(
                readerFeedbackSource,
                MutationEvents,
                _scene.Id.Value,
                Draft,
                () => Draft.DisplayText);
            ReaderFeedback.PropertyChanged += (_, change) =>
            {
                if (change.PropertyName == nameof(SceneReaderFeedbackViewModel.StoryHasFeedback))
                    OnPropertyChanged(nameof(HasReaderFeedback));
            };
        }

        // The collections are built in this order after every section exists. PotentialList must
        // be created before ReconcilePotentials fills it.
        ReconcileBeats();
        BuildMetricRows();
        BuildMarkerRows();
        BuildAttachedNoteRows();
        PotentialList = new ScenePotentialsViewModel(CanReorderPotential, ReorderPotential);
        ReconcilePotentials();
    }

    /// <summary>
    /// Panel settings — persisted global UI state — shared by every editor and window.
    /// </summary>
    public ISettingsService Settings { get; }

    /// <summary>
    /// Theme state and change events, forwarded by the host window into the
    /// rich body editor so the manuscript recolours with the app theme.
    /// </summary>
    public IThemeService ThemeService { get; }

    /// <summary>
    /// The rich body editor's live derived state (soft line breaks). Recomputed
    /// by its surfaces on every effective mutation, including undo/redo.
    /// </summary>
    public IMutationEvents MutationEvents { get; }

    /// <summary>
    /// The app-wide Writer state this editor's Write Mode checkboxes bind to —
    /// two-way: the window can close via its close button, which must clear
    /// the shared flag, and the same scene open elsewhere sees it cleared.
    /// </summary>
    public IWriterService WriterService { get; }

    /// <summary>
    /// Seam-injected Writer-window constructor, carried from the host to the
    /// Draft body's open-gesture surface and the annotation overlay.
    /// </summary>
    public IWindowFactory WindowFactory { get; }

    /// <summary>
    /// App-wide spell checking — the checker resolving flags is app-owned
    /// shared state, obtained through this seam exactly like the Settings and
    /// Theme services. The rich body editor reaches it by
    /// way of the Draft VM that hosts it.
    /// </summary>
    public ISpellChecker SpellChecker { get; }

    /// <summary>Product status notifications — forwarded into composed editors.</summary>
    public IStatusNotificationService? StatusNotifications { get; }

    /// <summary>
    /// The rich text editor for the scene's body. A surface-owning child view
    /// model: the pane reaches the surface
    /// this way, and rebroadcasts its resolved display text so consumers keep
    /// one subscription point.
    /// </summary>
    public DraftPaneViewModel Draft { get; }

    /// <summary>
    /// The live-reader support area for this scene: count rows over the Draft prose body, each row's category
    /// chip open policy, and a category's findings filling the area whenever the
    /// selected issue's category has located output here.
    /// </summary>
    public SceneReaderFeedbackViewModel? ReaderFeedback { get; }

    /// <summary>
    /// Whether the reader-feedback source reports feedback for the story.
    /// </summary>
    public bool HasReaderFeedback => _readerFeedbackSource?.HasFeedbackForStory() == true;

    /// <summary>
    /// The scene-node editor's Summary tab editor — its own stable text
    /// surface. The tab controls bind
    /// these surfaces directly; editor text crosses sideways by way of the
    /// untyped <see cref="IEditorSurfaceRead"/> seam the editor-to-editor
    /// boundary contract names.
    /// </summary>
    public TextEditorViewModel SummaryEditor { get; }

    /// <summary>
    /// The scene-node editor's Notes tab editor — its own stable surface over
    /// the structured notes document: the
    /// tab controls bind these VMs directly.
    /// </summary>
    public NotesEditorViewModel NotesEditor { get; }

    /// <summary>
    /// An externally hosted rich editor's body document, cached per scene for
    /// the app session beside the Summary/Notes documents: the host window's pane editor attaches this one — an
    /// editor is fully described by its template and its document, so reopening
    /// reuses the document and its programmatic replacements fire the surface's
    /// one wiring.
    /// </summary>
    internal TextDocument GetSummaryDocument() => _documentStore.GetSummaryDocument(_scene);

    /// <summary>See <see cref="GetSummaryDocument"/>.</summary>
    internal TextDocument GetNotesDocument() => _documentStore.GetNotesDocument(_scene);

    /// <summary>
    /// Applies an externally edited Summary body: the cached document's one
    /// replacement rides the surface's document wiring, which commits paired
    /// with the caller's annotation data through one meaningful edit.
    /// </summary>
    internal void SetSummaryFromExternalEditor(string summary)
    {
        // A null summary is rejected up front; use an empty string to clear it.
        ArgumentNullException.ThrowIfNull(summary);
        var document = GetSummaryDocument();
        // An ordinal comparison skips a replace whose text is identical, so an unchanged external
        // edit produces no document change.
        if (!string.Equals(document.Text, summary, StringComparison.Ordinal))
        {
            // RunUpdate groups the whole-text replace into one document update, so observers see a
            // single change.
            using (document.RunUpdate())
                document.Replace(0, document.TextLength, summary);
        }
        // AvaloniaEdit applies remote document updates inside the dispatcher's
        // update reaction. Keep the surface in a neutral native phase, then lock
        // the identical text so no stale-generation native observation can fire.
        SummaryEditor.EditorText = document.Text;
        // The text is committed with empty annotation lists, so this path carries the text only.
        SummaryEditor.CommitText(document.Text, [], []);
    }

    /// <summary>The persisted view state this editor was opened with.</summary>
    internal EditorViewState? ViewState { get; }

    /// <summary>
    /// "Plan" is the fixed label of the Write-Mode-OFF header checkbox — the
    /// pane's grammar is now two exclusive MODES,
    /// not a checkbox revealing a pane: ticking Plan is "I am planning now",
    /// which switches any write engagement off. The mode flag
    /// <see cref="ShowWriteMode"/> stays independent of body visibility — a
    /// clicked-outside engagement hides the body without dropping the flag.
    /// </summary>
    public bool ShowPlanMode
    {
        // Plan and Write are exact opposites: setting Plan true turns Write off.
        get => !ShowWriteMode;
        set => ShowWriteMode = !value;
    }

    /// <summary>
    /// Whether the planning body (structured fields) is shown: Plan Mode with
    /// the read view off.
    /// </summary>
    public bool ShowPlanBody => !ShowWriteMode && !ShowReadView;

    /// <summary>
    /// The Associated-Text reading placement: the saved manuscript read with
    /// tags already coloured, shown instead of the planning body while Plan
    /// Mode is active.
    /// </summary>
    public bool ShowRenderedBody => !ShowWriteMode && ShowReadView;

    /// <summary>The footer's display text for the scene's status.</summary>
    public string StatusText => SceneStatusDisplay.For(Status);

    /// <summary>
    /// Footer on-screen checkbox display ("On-screen" / "Off-screen").
    /// </summary>
    public string OnScreenText => OnScreen ? "On-screen" : "Off-screen";

    /// <summary>Footer button text: the scene's POV character's name, or empty.</summary>
    public string PovName => SelectedPov?.Id is { } id && id != TagId.None
        ? SelectedPov.Name
        : string.Empty;

    /// <summary>The scene's POV character's colour, or the neutral grey when None
    /// — the bullet sits before the Body toggle.</summary>
    public string PovColorHex => SelectedPov?.ColorHex ?? "#808080";

    /// <summary>The scene's POV character's uploaded portrait asset — authored
    /// IS the bullet icon when present.
    /// Delegates to the shared change pair's resolved identity — one
    /// presentation vocabulary, no parallel resolution.</summary>
    public ImageAsset? PovIconImage => SelectedPov?.IconImage;

    /// <summary>The scene's POV character's icon preset name — second rung.
    /// Delegates to the shared change pair (see <see cref="PovIconImage"/>).</summary>
    public string? PovIconGlyph => SelectedPov?.IconGlyph;

    /// <summary>The weight for <see cref="PovIconGlyph"/> — default Duotone.</summary>
    public PhosphorWeight PovIconWeight => SelectedPov?.IconWeight ?? PhosphorWeight.Duotone;

    /// <summary>Status choices offered by the footer's status combo.</summary>
    public IReadOnlyList<SceneStatus> StatusChoices { get; } = Enum.GetValues<SceneStatus>();

    /// <summary>
    /// POV choices offered by the footer's POV picker: the editor-local registry's
    /// Character-type tags plus a fallback entry
    /// when the scene already points at a character this registry can't resolve.
    /// </summary>
    public ObservableCollection<PovChoice> PovChoices { get; } = new();

    public ObservableCollection<SceneMetricRowVm> MetricRows { get; } = new();

    public bool HasMetrics => _metricRegistry is not null;

    public ObservableCollection<SceneMetricKeyPickerChoice> AvailableMetricKeys { get; } = new();

    public bool HasAvailableMetricKeys => AvailableMetricKeys.Count > 0;

    public bool HasScoredMetrics => MetricRows.Count > 0;

    public ObservableCollection<SceneMarkerRowVm> MarkerRows { get; } = new();

    public ObservableCollection<SceneMarkerPickerChoice> AvailableMarkers { get; } = new();

    /// <summary>
    /// Whether any defined Marker keys are still available to pin to this scene.
    /// </summary>
    public bool HasAvailableMarkers => AvailableMarkers.Count > 0;

    public bool HasMarkers => _markerRegistry is not null;

    public bool HasPinnedMarkers => MarkerRows.Count > 0;

    public ObservableCollection<AttachedNoteRowVm> AttachedNoteRows { get; } = new();

    public ObservableCollection<BackgroundNoteChoice> AvailableNotesToAttach { get; } = new();

    public bool HasNotes => _library is not null;

    public bool HasAttachedNoteRows => AttachedNoteRows.Count > 0;

    private void BuildAttachedNoteRows()
    {
        // Without a library, notes are unavailable and both lists are emptied.
        if (_library is null)
        {
            AttachedNoteRows.Clear();
            AvailableNotesToAttach.Clear();
            OnPropertyChanged("HasAttachedNotes");
            OnPropertyChanged(nameof(HasAttachedNoteRows));
            return;
        }

        var library = _library;
        var existing = AttachedNoteRows.ToDictionary(row => row.NoteId);
        var rows = new List<AttachedNoteRowVm>();
        // Attached ids are collected into a set, so the picker can exclude them in constant time.
        var attachedIds = new HashSet<BackgroundNoteId>(_scene.AttachedNoteIds);
        foreach (var attachedId in _scene.AttachedNoteIds)
        {
            if (existing.TryGetValue(attachedId, out var row))
            {
                row.SyncFromDomain();
                rows.Add(row);
            }
            else
            {
                rows.Add(new AttachedNoteRowVm(
                    attachedId,
                    () => _scene,
                    library,
                    ExecuteNonBeatCommand,
                    noteIdToResolve =>
                        _definitions?.FindBackgroundNote(noteIdToResolve)
                        ?? library.FindBackgroundNote(noteIdToResolve)));
            }
        }

        // The picker lists unattached notes ordered by title, ignoring case.
        var choices = library.AllBackgroundNotes()
            .Where(n => !attachedIds.Contains(n.Id))
            .OrderBy(n => n.Title, StringComparer.OrdinalIgnoreCase)
            .Select(note => new BackgroundNoteChoice(note.Id, note.Title))
            .ToList();

        CollectionSync.SyncInPlace(AttachedNoteRows, rows);
        CollectionSync.SyncInPlace(AvailableNotesToAttach, choices);
        OnPropertyChanged("HasAttachedNotes");
        OnPropertyChanged(nameof(HasAttachedNoteRows));
    }

    partial void OnSelectedNoteToAttachChanged(BackgroundNoteChoice? value)
    {
        if (value is null) return;
        ExecuteNonBeatCommand(new AddSceneAttachedNoteCommand(_scene, value.Id,
            noteId => _definitions?.FindBackgroundNote(noteId) is not null));
        // Resetting the picker lets the same note be chosen again. The nested change handler sees
        // null and returns.
        SelectedNoteToAttach = null;
    }

    /// <summary>Direct children of the body: <see cref="BeatEditorViewModel"/>s, in beat order.</summary>
    public ObservableCollection<BeatEditorViewModel> Beats { get; } = new();

    public ObservableCollection<BeatEditorViewModel> EventBeats { get; } = new();

    /// <summary>
    /// The shared Consequences list section — the same seam any other consuming
    /// editor (e.g. a future Potential editor) uses.
    /// </summary>
    public ConsequencesSectionVm ConsequencesSection { get; }

    public ScenePotentialsViewModel PotentialList { get; }

    // The read view binds these by name (the change notifications above raise them), so the
    // ones without a public namesake are public.
    string ISceneReadPresentation.Title => Title;
    public bool HasOverviewMetadata => true;
    public string SummaryText => SummaryEditor.DisplayText;
    public string NotesText => NotesEditor.EditorText;
    public TagId PovTagId => SelectedPov?.Id ?? TagId.None;
    string ISceneReadPresentation.PovColorHex => PovColorHex;
    ImageAsset? ISceneReadPresentation.PovIconImage => PovIconImage;
    string? ISceneReadPresentation.PovIconGlyph => PovIconGlyph;
    PhosphorWeight ISceneReadPresentation.PovIconWeight => PovIconWeight;
    public IEnumerable<ISceneMetricReadPresentation> Metrics => MetricRows;
    public bool HasAssignedMarkers => MarkerRows.Count > 0;
    public IEnumerable<ISceneMarkerReadPresentation> Markers => MarkerRows;
    public bool HasAttachedNotes => AttachedNoteRows.Count > 0;
    public IEnumerable<ISceneAttachedNoteReadPresentation> AttachedNotes => AttachedNoteRows;
    public string ManuscriptText => Draft.DisplayText;
    public IReadOnlyList<FormatRun> ManuscriptRuns => Draft.DisplayRuns;
    public IReadOnlyList<AnnotationHoverSpan> ManuscriptAnnotations =>
        Draft.Annotations
            .Select(annotation => new AnnotationHoverSpan(
                annotation.Start,
                annotation.Length,
                annotation.TagId?.Value,
                annotation.NoteId?.Value))
            .ToArray();
    public Func<Guid?, Guid?, AnnotationHoverItem?> ResolveAnnotationPreview =>
        Draft.ResolveAnnotationHoverPreview;
    IEnumerable<ISceneBeatReadPresentation> ISceneReadPresentation.Beats => EventBeats;
    public bool HasConsequences => ConsequencesSection.HasEntries;
    public IEnumerable<ISceneConsequenceReadPresentation> Consequences => ConsequencesSection.Entries;

    /// <summary>
    /// Commits every editable surface hosted by the scene editor — the header
    /// title, the Summary and Notes editors, and the Draft body editor. Editor
    /// text already lands on its owned surface per change, so this flushes the
    /// remaining discrete field, giving manual save <see cref="ICommittable"/>'s
    /// "everything at once" semantic.
    /// </summary>
    public void CommitAllEdits() => CommitTitle();

    public override Guid Id => _scene.Id.Value;

    protected override void OnFirstViewAttached()
    {
        WriterService.PaneActivated += OnPaneActivatedElsewhere;
        WriterService.PaneClosed += OnPaneClosedElsewhere;
        IsOpenElsewhere = WriterService.IsOpenElsewhere(_scene.Id.Value);
        // A Writer may have closed while no view was attached, and the pane events were not
        // subscribed then, so any pending restore is rechecked on attach.
        RestoreDisplacedWriteMode();
        ReaderFeedback?.Activate();
    }

    protected override void OnLastViewDetached()
    {
        WriterService.PaneActivated -= OnPaneActivatedElsewhere;
        WriterService.PaneClosed -= OnPaneClosedElsewhere;
        ReaderFeedback?.Deactivate();
    }

    private void OnPaneActivatedElsewhere(Guid entityId)
    {
        if (entityId != _scene.Id.Value) return;
        // OR-assignment, so a pending restore survives a second activation. Write Mode has already
        // been switched off by then, so assigning directly would lose the earlier request.
        _restoreWriteModeWhenWriterCloses |= ShowWriteMode;
        IsOpenElsewhere = true;
        // Only one surface may edit the draft, so the in-pane write engagement steps aside while
        // another pane holds the scene.
        ShowWriteMode = false;
    }

    private void OnPaneClosedElsewhere(Guid entityId)
    {
        if (entityId != _scene.Id.Value) return;
        IsOpenElsewhere = false;
        RestoreDisplacedWriteMode();
    }

    /// <summary>
    /// "Edit Pane" on the IN-USE banner: raise the OPEN Writer back to
    /// foreground.
    /// </summary>
    [RelayCommand]
    private void ActivateWindow()
    {
        WriterService.TryActivateExisting(_scene.Id.Value);
    }

    private void RestoreDisplacedWriteMode()
    {
        // Write Mode comes back only if it was displaced earlier and no other pane still holds the
        // scene. The flag is cleared only when the restore actually happens.
        if (!_restoreWriteModeWhenWriterCloses
            || WriterService.IsOpenElsewhere(_scene.Id.Value))
        {
            return;
        }

        _restoreWriteModeWhenWriterCloses = false;
        ShowWriteMode = true;
    }

    /// <summary>
    /// Mirror of <see cref="ProjectRootEditorViewModel.CaptureViewState"/> for the scene pane:
    /// records the selected beat and the write-mode state; the tab selection and
    /// Summary/Notes caret/scroll are recorded live by those tabs' own controls.
    /// </summary>
    public void CaptureViewState(EditorViewState state)
    {
        state.SelectedEventBeatId = SelectedEventBeat?.Id;
        state.SceneShowReadView = ShowReadView;
        state.SceneShowWriteMode = ShowWriteMode;
    }

    /// <summary>
    /// Mirror of <see cref="ProjectRootEditorViewModel.ApplyViewState"/> for the
    /// scene pane. WRITE mode restores only when no active Writer already owns the
    /// document — two enabled first controls is the duplicate-surface condition.
    /// </summary>
    public void ApplyViewState(EditorViewState state)
    {
        ShowReadView = state.SceneShowReadView;
        // A saved Write Mode is honoured only when the scene is not open in another pane.
        // Otherwise two write surfaces would edit the same document.
        ShowWriteMode = state.SceneShowWriteMode && !WriterService.IsOpenElsewhere(_scene.Id.Value);
        if (state.SelectedEventBeatId is { } eventBeatId)
            SelectedEventBeat = EventBeats.FirstOrDefault(beat => beat.Id == eventBeatId);
    }

    // ----- IReorderTarget — the one phase surface -----

    /// <summary>
    /// A beat drag asks only whether the contiguous block may move to the gap:
    /// no-op gaps fail closed at the
    /// boundary, and colliding payloads are undroppable — the command is
    /// built and capability-checked.
    /// </summary>
    public bool CanReorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        var command = BuildBeatShift(draggedIds, targetId, placement);
        return command is not null && command.CanExecute().Success;
    }

    /// <summary>
    /// A beat reorder is a beat-tree command: it executes as this pane's
    /// current beat history's current tip.
    /// </summary>
    public bool Reorder(IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        var command = BuildBeatShift(draggedIds, targetId, placement);
        if (command is null) return false;
        ExecuteSceneCommand(command);
        return true;
    }

    // ----- Metric and marker pickers -----

    /// <summary>
    /// Pins a defined metric key to the scene's definition set at the key's
    /// authored minimum (the scene row's invariant B — scene metadata is a
    /// set). Writes ride the active history through the shared command below,
    /// exactly like the picker's remove button; the projection rebuild is the
    /// same reconcile any other effective mutation path drives.
    /// </summary>
    [RelayCommand]
    private void AddMetric(SceneMetricKeyPickerChoice? choice)
    {
        // The key is looked up in the registry first, then through the resolver. An unknown key
        // adds nothing.
        var key = _metricRegistry?.Keys.Items.FirstOrDefault(candidate => candidate.Id == choice.Id)
            ?? _definitions?.FindMetricKey(choice.Id);
        if (key is null) return;
        // A newly pinned metric starts at the key's minimum value.
        ExecuteNonBeatCommand(new SetSceneMetricValueCommand(_scene, key.Id, key.Min, MetricDefinitionExists));
    }

    partial void OnPickedMetricKeyChanged(SceneMetricKeyPickerChoice? value)
    {
        if (value is null) return;
        AddMetricCommand.Execute(value);
        // Same reset: the re-entrant null change is ignored and the key can be picked again.
        PickedMetricKey = null;
    }

    [RelayCommand]
    private void PinMarker(SceneMarkerPickerChoice? choice)
    {
        // Without a marker registry, pinning is unavailable.
        if (_markerRegistry is null) return;
        ExecuteNonBeatCommand(new AddSceneMarkerCommand(_scene, choice.Id, MarkerDefinitionExists));
    }

    partial void OnPickedMarkerChanged(SceneMarkerPickerChoice? value)
    {
        if (value is null) return;
        PinMarkerCommand.Execute(value);
        // Same reset for markers.
        PickedMarker = null;
    }

    private bool MarkerDefinitionExists(MarkerId markerId)
    {
        // A marker counts as defined if either the resolver or the registry knows it.
        return _definitions?.FindMarker(markerId) is not null
            ? true
            : _markerRegistry?.Keys.Items.Any(candidate => candidate.Id == markerId) == true;
    }

    private bool MetricDefinitionExists(MetricKeyId metricKeyId)
    {
        // Same rule for metric keys: the resolver, then the registry.
        return _definitions?.FindMetricKey(metricKeyId) is not null
            ? true
            : _metricRegistry?.Keys.Items.Any(candidate => candidate.Id == metricKeyId) == true;
    }

    /// <summary>
    /// Footer Status combo → the scene's status — one typed command, dirty by
    /// the status delta only.
    /// </summary>
    [RelayCommand]
    private void ApplyStatus()
    {
        // Status already matches the scene (including after a domain sync), so no command and no
        // dirty history entry are produced.
        if (Status == _scene.Status) return;
        ExecuteSceneCommand(new SetSceneStatusCommand(_scene, Status));
    }

    partial void OnStatusChanged(SceneStatus value) => ApplyStatus();

    /// <summary>
    /// Reconciles the Status property from the domain without re-running the
    /// status command.
    /// </summary>
    private void SyncStatus(SceneStatus value)
    {
        // The backing field is written directly so that OnStatusChanged does not run the status
        // command again for a value that came from the domain.
        _status = value;
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// Header POV picker → the scene's POV character — through the one shared
    /// typed command (dirty by the POV delta
    /// only), riding the active history. None clears the tag.
    /// </summary>
    [RelayCommand]
    private void ApplyPov()
    {
        var choice = SelectedPov?.Id ?? TagId.None;
        // No-op when the picked POV equals the scene's current one. "No POV" maps to TagId.None,
        // which clears the tag.
        if (choice == _scene.PovCharacterId) return;
        ExecuteSceneCommand(new SetScenePovCommand(_scene, choice, CharacterExists));
    }

    /// <summary>
    /// Only character tags qualify as POV, whether found locally or through the resolver.
    /// </summary>
    private bool CharacterExists(TagId tagId) =>
        _registry.FindTag(tagId) is CharacterTag
        || _definitions?.FindTag(tagId) is CharacterTag;

    /// <summary>
    /// Sets the selected POV from the domain without re-running the POV command.
    /// </summary>
    private void SyncSelectedPov(PovChoice? value)
    {
        // Backing field again, so OnSelectedPovChanged does not issue a POV command while
        // reconciling from the domain.
        _selectedPov = value;
        // PovColorHex derives from SelectedPov without depending on its instance.
        OnPropertyChanged(nameof(SelectedPov));
        OnPropertyChanged(nameof(PovName));
        OnPropertyChanged(nameof(PovColorHex));
        OnPropertyChanged(nameof(PovColorHex));
        OnPropertyChanged("PovTagId");
        OnPropertyChanged(nameof(PovIconImage));
        OnPropertyChanged(nameof(PovIconGlyph));
        OnPropertyChanged(nameof(PovIconWeight));
    }

    partial void OnSelectedPovChanged(PovChoice? value)
    {
        ApplyPov();
        OnPropertyChanged(nameof(PovColorHex));
        OnPropertyChanged(nameof(PovColorHex));
        OnPropertyChanged("PovTagId");
        OnPropertyChanged(nameof(PovIconImage));
        OnPropertyChanged(nameof(PovIconGlyph));
        OnPropertyChanged(nameof(PovIconWeight));
    }

    /// <summary>
    /// Rebuilds the POV choices from the registry's characters, reconciling them
    /// by id so unchanged entries keep their instances, then selects the scene's
    /// current POV (or the "No POV" entry).
    /// </summary>
    private void BuildPovChoices()
    {
        var characters = _registry.Tags.Items
            .OfType<CharacterTag>()
            .OrderBy(character => character.Name).ToList();
        // The "No POV" entry borrows the first character's type name, and uses "Character" when
        // the registry has no characters at all.
        var characterType = characters.Count > 0
            ? characters[0].Type.Name
            : "Character";
        var ordered = new List<PovChoice>
        {
            new(TagId.None, "No POV", characterType, "#808080", null),
        };
        foreach (var character in characters)
        {
            ordered.Add(new PovChoice(
                character.Id,
                character.Name,
                character.Type.Name,
                character.Color.BodyColor,
                character));
        }

        // A scene pointing at a character defined elsewhere gets one fallback
        // entry so the combo can display the current selection correctly.
        if (_scene.PovCharacterId != TagId.None
            && ordered.All(choice => choice.Id != _scene.PovCharacterId)
            && _definitions?.FindTag(_scene.PovCharacterId) is CharacterTag inherited)
        {
            ordered.Add(new PovChoice(
                inherited.Id, inherited.Name, inherited.Type.Name, inherited.Color.BodyColor, inherited));
        }

        // Choices are matched by id. An existing instance is kept only while its name is
        // unchanged; otherwise the rebuilt model replaces it so the combo shows the new name.
        Elvoro.AvaloniaUI.Mvvm.CollectionSync.ReconcileById(
            PovChoices,
            ordered,
            model => model.Id,
            vm => vm.Id,
            model => model,
            (model, vm) => vm.Name == model.Name ? vm : model);

        // If the scene's POV is not among the choices, selection falls back to index 0, which is
        // always the "No POV" entry.
        SyncSelectedPov(PovChoices.FirstOrDefault(choice => choice.Id == _scene.PovCharacterId)
            ?? PovChoices[0]);
    }

    /// <summary>
    /// Mirrors the project root editor: every editor view model exposes
    /// RefreshFromDomain so an active outer-history replay can rebuild its
    /// projection without waiting for external effective-change events.
    /// </summary>
    public override void RefreshFromDomain()
    {
        // Title is assigned through the property. OnTitleChanged is not overridden here, so no
        // command runs; status, on-screen and POV use the sync helpers to avoid their command
        // handlers.
        Title = _scene.Title;
        SyncOnScreen(_scene.OnScreen);
        SyncStatus(_scene.Status);
        BuildPovChoices();
        SummaryEditor.RefreshFromDomain();
        NotesEditor.RefreshFromDomain();
        ConsequencesSection.RefreshFromDomain();
        ReconcileBeats();
        BuildMetricRows();
        BuildMarkerRows();
        BuildAttachedNoteRows();
        ReconcilePotentials();
        // The draft is refreshed last, after the scene-level projections it sits beside.
        Draft.RefreshFromDomain();
    }

    /// <summary>
    /// Convergent sync between the scene's beat list and the direct-children
    /// collection.
    /// </summary>
    private void ReconcileBeats()
    {
        // Existing rows are keyed by beat id, so a beat that survives keeps its view model and
        // expansion state.
        var existingById = Beats.ToDictionary(vm => vm.Id);
        var targetBeats = _scene.Beats.Items;

        for (var targetIndex = 0; targetIndex < targetBeats.Count; targetIndex++)
        {
            var beat = targetBeats[targetIndex];
            if (existingById.TryGetValue(beat.Id.Value, out var existing))
            {
                var currentIndex = Beats.IndexOf(existing);
                // Rows are moved into the target position in order, so after each step the prefix
                // up to targetIndex matches the scene's beats.
                if (currentIndex != targetIndex)
                {
                    Beats.Move(currentIndex, targetIndex);
                }

                existing.RefreshFromDomain();
            }
            else
            {
                // New beats get a row at their target index. Its delete callback captures the
                // beat's id, not its position.
                Beats.Insert(targetIndex, new BeatEditorViewModel(
                    ExecuteSceneCommand,
                    _registry,
                    _scene,
                    beat,
                    ExecuteTransientCommand,
                    Settings,
                    MutationEvents,
                    SpellChecker,
                    () =>
                    {
                        RemoveBeatWithToast(beat.Id);
                    },
                    _getExpansion,
                    _recordExpansion,
                    _tagSubfolder,
                    statusNotifications: StatusNotifications));
            }
        }

        // After the loop the first N rows equal the scene's N beats, so any leftover rows sit at
        // the tail and are trimmed from the end.
        while (Beats.Count > targetBeats.Count)
        {
            Beats.RemoveAt(Beats.Count - 1);
        }

        CollectionSync.SyncInPlace(EventBeats, Beats.ToList());

        var selectedBeat = SelectedEventBeat;
        // A selected beat that was removed is deselected, so the selection never points at a row
        // that is no longer shown.
        if (selectedBeat is not null && !EventBeats.Contains(selectedBeat))
        {
            SelectedEventBeat = null;
        }
    }

    /// <summary>
    /// One <see cref="SceneMetricRowVm"/> per scene-metadata entry that resolves
    /// to a defined <see cref="MetricKey"/>; unresolved stored key ids are
    /// skipped. Removing a row deletes its scene→metric pairing only; the
    /// definition survives.
    /// </summary>
    private void BuildMetricRows()
    {
        // Without a metric registry the section is emptied rather than left stale.
        if (_metricRegistry is null)
        {
            MetricRows.Clear();
            AvailableMetricKeys.Clear();
            OnPropertyChanged(nameof(HasScoredMetrics));
            return;
        }

        // Metric value edits record straight into the active history without the rebuild in
        // ExecuteNonBeatCommand. Structural changes go through that path instead.
        void Record(Command command) { ActiveHistory.Execute(command); NotifyHistoryChanged(); }
        var existing = MetricRows.ToDictionary(row => row.KeyId);
        var rows = new List<SceneMetricRowVm>(_scene.Metrics.Items.Count);
        foreach (var metricValue in _scene.Metrics.Items)
        {
            // The resolver is preferred over the registry. An entry whose key resolves nowhere
            // gets no row.
            var key = _definitions?.FindMetricKey(metricValue.MetricKeyId)
                ?? _metricRegistry.Keys.Items.FirstOrDefault(candidate => candidate.Id == metricValue.MetricKeyId);
            if (key is null) continue;
            if (existing.TryGetValue(key.Id, out var row))
            {
                row.SyncFromDomain(metricValue.Value);
                rows.Add(row);
            }
            else
            {
                rows.Add(new SceneMetricRowVm(
                    _scene,
                    key,
                    metricValue.Value,
                    Record,
                    ExecuteNonBeatCommand,
                    MetricDefinitionExists));
            }
        }

        // The picker offers the Library's defined keys the scene does not yet
        // materially carry — skipping a materially present key, even too
        // invalid to display as a write-eligible row.
        var choices = new List<SceneMetricKeyPickerChoice>(_metricRegistry.Keys.Items.Count);
        foreach (var key in _metricRegistry.Keys.Items)
        {
            // A key the scene already carries is never offered, even when its row was skipped as
            // unresolvable.
            if (_scene.GetMetricValue(key.Id) is not null) continue;
            choices.Add(new SceneMetricKeyPickerChoice(key.Id, key.Name, key.ColorHex));
        }

        CollectionSync.SyncInPlace(MetricRows, rows);
        CollectionSync.SyncInPlace(AvailableMetricKeys, choices);
        OnPropertyChanged(nameof(HasAvailableMetricKeys));
        OnPropertyChanged(nameof(HasScoredMetrics));
    }

    private void BuildMarkerRows()
    {
        // Same for markers without a registry.
        if (_markerRegistry is null)
        {
            MarkerRows.Clear();
            AvailableMarkers.Clear();
            OnPropertyChanged("HasAssignedMarkers");
            OnPropertyChanged(nameof(HasPinnedMarkers));
            return;
        }

        var keyRegistry = _markerRegistry;
        var existing = MarkerRows.ToDictionary(row => row.MarkerId);
        var rows = new List<SceneMarkerRowVm>();
        var pinnedIds = new HashSet<MarkerId>(_scene.MarkerIds);
        foreach (var pinnedId in _scene.MarkerIds)
        {
            if (existing.TryGetValue(pinnedId, out var row))
            {
                row.SyncFromDomain();
                rows.Add(row);
            }
            else
            {
                rows.Add(new SceneMarkerRowVm(
                    pinnedId,
                    () => _scene,
                    keyRegistry, ExecuteNonBeatCommand,
                    markerIdToResolve => _definitions?.FindMarker(markerIdToResolve)
                        ?? keyRegistry.FindById(markerIdToResolve)));
            }
        }

        var choices = new List<SceneMarkerPickerChoice>(keyRegistry.Keys.Items.Count);
        foreach (var key in keyRegistry.Keys.Items)
        {
            // Pinned markers are left out of the picker, so a marker cannot be pinned twice.
            if (pinnedIds.Contains(key.Id)) continue;

            choices.Add(new SceneMarkerPickerChoice(
                key.Id,
                key.Name,
                key.ColorHex,
                MarkerIconLadder.Asset(key),
                MarkerIconLadder.Glyph(key),
                MarkerIconLadder.Weight(key),
                MarkerIconLadder.EffectiveColorHex(key)));
        }

        CollectionSync.SyncInPlace(MarkerRows, rows);
        CollectionSync.SyncInPlace(AvailableMarkers, choices);
        OnPropertyChanged("HasAssignedMarkers");
        OnPropertyChanged(nameof(HasAvailableMarkers));
        OnPropertyChanged(nameof(HasPinnedMarkers));
    }

    private void ExecuteSceneCommand(Command command)
    {
        // Only palette-insufficient refusals reach the user as a warning. Other results pass
        // silently.
        ReportRefusal(ActiveHistory.Execute(command));
        // Beat edits can change beat-owned dependent children, so the entity
        // eagerly reconciles after the scene command.
        ReconcileBeats();
        NotifyHistoryChanged();
    }

    private void ExecuteNonBeatCommand(Command command)
    {
        ReportRefusal(ActiveHistory.Execute(command));
        // Non-beat commands may touch metrics, markers or notes, so all three projections are
        // rebuilt.
        BuildMetricRows();
        BuildMarkerRows();
        BuildAttachedNoteRows();
        NotifyHistoryChanged();
    }

    private void ReportRefusal(CommandResult result)
    {
        if (result.Error is { Type: CommandErrorType.SoftError } error)
            StatusNotifications?.Warn(error.Message);
    }

    /// <summary>
    /// Transient commands go through the separate transient path of the active history.
    /// </summary>
    private void ExecuteTransientCommand(Command command) => ActiveHistory.ExecuteTransient(command);

    protected override void Execute(Command command) => ExecuteSceneCommand(command);

    // ----- ICommittable -----

    public event Action? Committed;

    /// <summary>
    /// Every history change is surfaced as a commit for ICommittable listeners.
    /// </summary>
    protected override void OnHistoryChanged() => Committed?.Invoke();

    // ----- Header title, footer on-screen checkbox -----

    [RelayCommand]
    private void CommitTitle()
    {
        // The title command is issued only when the edited title differs from the scene's.
        Commit(Title, _scene.Title, () => new EditSceneTitleCommand(_scene, Title));
    }

    public override string DisplayTitle => Title;

    public override bool CanRenameSubject => true;

    public override string TitleDraft
    {
        get => Title;
        set => Title = value;
    }

    public override IRelayCommand ApplyTitleCommand => CommitTitleCommand;

    /// <summary>
    /// The footer's on-screen checkbox: moves the scene
    /// between the story and off-screen roots through the placement command,
    /// and restores <see cref="OnScreen"/> from the scene when the move cannot
    /// happen or fails.
    /// </summary>
    [RelayCommand]
    private void ApplyOnScreen()
    {
        // Returning on equality also ends the re-entry that follows every revert below: writing
        // OnScreen calls this method again, and the value now matches the scene.
        if (OnScreen == _scene.OnScreen)
            return;
        // Without the library, the workspace and the placement executor the move cannot be made,
        // so the checkbox snaps back to the scene's value.
        if (_library is null || _workspace is null || _executeScenePlacementCommand is null)
        {
            OnScreen = _scene.OnScreen;
            return;
        }

        var sourceFolder = _library.FindContainingSceneFolder(_scene.Id.Value);
        // The current root is whichever of the story or off-screen trees contains the scene. A
        // scene found in neither (e.g. a potential) has no source root and the move is refused.
        var sourceRoot = _library.StoryScenePosition.GetAllOfType<SceneData>()
            .Any(scene => scene.Id == _scene.Id)
            ? _library.StoryScenePosition
            : _library.OffScreenScenePosition.GetAllOfType<SceneData>()
                .Any(scene => scene.Id == _scene.Id)
                ? _library.OffScreenScenePosition
                : null;
        var destinationRoot = OnScreen ? _library.StoryScenePosition : _library.OffScreenScenePosition;
        // A missing folder or root, or a destination equal to the source, leaves nothing to move,
        // so the checkbox reverts.
        if (sourceFolder is null || sourceRoot is null || sourceRoot.Id == destinationRoot.Id)
        {
            OnScreen = _scene.OnScreen;
            return;
        }

        // The destination root serves as both destination root and destination folder. The index
        // is the root's current item count, so the scene is appended at the end; a root with 4
        // items receives it at index 4.
        var command = new MoveSceneExploreBetweenRootsCommand(
            () => sourceRoot,
            () => sourceFolder,
            () => destinationRoot,
            () => destinationRoot,
            _scene.Id.Value,
            destinationRoot.Items.Items.Count,
            OnScreen);
        var result = _executeScenePlacementCommand(command);
        // A failed placement command leaves the scene where it was, so the checkbox is brought
        // back in line with it.
        if (!result.Success)
            OnScreen = _scene.OnScreen;
    }

    partial void OnOnScreenChanged(bool value) => ApplyOnScreen();

    private void SyncOnScreen(bool value)
    {
        // Direct field assignment: going through the property re-fires the
        // checkbox command that wrote it.
        _onScreen = value;
        OnPropertyChanged(nameof(OnScreen));
        OnPropertyChanged(nameof(OnScreenText));
    }

    // ----- Beat tree commands -----

    [RelayCommand]
    private void AddBeat()
    {
        ExecuteSceneCommand(new AddBeatCommand(_scene, [new BeatData()]));
    }

    [RelayCommand]
    private void RemoveBeat(BeatId beatId)
    {
        // The bare remove issues no toast; the toast path is RemoveBeatWithToast.
        ExecuteSceneCommand(new RemoveBeatCommand(() => _scene, [beatId]));
    }

    /// <summary>
    /// The header's delete gesture: removes the beat through
    /// the one shared transient-history undo and raises the transient
    /// Toast — only when the removal actually landed, so delete-last's
    /// no-op raises nothing; the manual delete command routes here too
    /// (same descendant-free resolution, toast copy included).
    /// </summary>
    internal void RemoveBeatWithToast(BeatId beatId) =>
        RemoveBeatsWithToast([beatId]);

    /// <summary>
    /// The multi-select delete gesture: all beats
    /// through one command and one transient-history undo — one beat
    /// keeps the named copy, two or more say how many.
    /// </summary>
    internal void RemoveBeatsWithToast(IReadOnlyList<BeatId> beatIds)
    {
        // An empty selection is a no-op: no command runs and no toast appears.
        if (beatIds.Count == 0) return;
        // The beat's own title is looked up only for a single delete. With several beats, the
        // toast reports a count instead, e.g. three ids give "Deleted 3 beats".
        var name = beatIds.Count == 1
            ? _scene.Beats.Items.FirstOrDefault(beat => beat.Id == beatIds[0])?.Title
            : null;
        // A single beat whose title is empty or whitespace falls back to the generic "Deleted the
        // beat".
        var summary = beatIds.Count > 1
            ? $"Deleted {beatIds.Count} beats"
            : string.IsNullOrWhiteSpace(name)
                ? "Deleted the beat"
                : $"Deleted '{name}'";
        // The undo sequence is sampled before the removal. If it has not moved afterwards, the
        // command changed nothing (for example it was refused), so no toast is shown for a removal
        // that never happened.
        var token = ActiveHistory.NextUndoSequence;
        ExecuteSceneCommand(new RemoveBeatCommand(() => _scene, beatIds));
        // An unchanged sequence means nothing reached the history, so there is nothing to offer an
        // undo for.
        if (ActiveHistory.NextUndoSequence == token)
            return;
        DeleteUndoToast.Show(StatusNotifications, ActiveHistory, summary, () =>
        {
            // The toast's undo bypasses this editor's command paths, so the whole projection is
            // rebuilt from the domain and history listeners are told.
            RefreshFromDomain();
            NotifyHistoryChanged();
        });
    }

    // ----- IReorderTarget -----

    private ShiftBeatCommand? BuildBeatShift(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        if (draggedIds.Count == 0)
            return null;

        var beats = _scene.Beats.Items;
        var targetIndex = UniqueListSearch.IndexOfById(beats, targetId);
        if (targetIndex < 0)
            return null;
        // The dragged ids must form one contiguous run in beat order. A negative end means they do
        // not, and the drag is refused.
        var (start, end) = UniqueListSearch.ContiguousBlockRange(beats, draggedIds);
        if (end < 0)
            return null;
        // A target inside the dragged block itself is a no-op move and is rejected before any
        // command is built.
        if (targetIndex >= start && targetIndex <= end)
            return null;
        // Gaps are numbered before items: dropping After item 5 targets gap 6, dropping Before it
        // targets gap 5. The gap is then converted to a slot relative to the block's start.
        var targetGap = placement == ReorderPlacement.After ? targetIndex + 1 : targetIndex;
        var destinationSlot = DropIndexMath.GapToSlot(targetGap, start);
        // The block is identified by its first and last beat ids, not by the dragged list, so the
        // command moves exactly the contiguous range found above.
        return new ShiftBeatCommand(() => _scene, beats[start].Id, beats[end].Id, destinationSlot);
    }

    // ----- Consequences reorder seam -----

    /// <summary>
    /// Projects a contiguous consequences block-move through the SAME piecewise
    /// contiguous block mapping over the
    /// scene's ordinary consequences, rejecting no-op gaps and collision-drag
    /// payloads before execution.
    /// </summary>
    private bool CanReorderConsequence(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        var command = BuildConsequenceShift(draggedIds, targetId, placement);
        return command is not null && command.CanExecute().Success;
    }

    private bool ReorderConsequence(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        var command = BuildConsequenceShift(draggedIds, targetId, placement);
        if (command is null)
            return false;
        ExecuteSceneCommand(command);
        return true;
    }

    private ShiftSceneConsequenceCommand? BuildConsequenceShift(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        if (draggedIds.Count == 0)
            return null;

        var scenes = _scene.Consequences.Items;
        var targetIndex = UniqueListSearch.IndexOfById(scenes, targetId);
        if (targetIndex < 0)
            return null;
        var (start, end) = UniqueListSearch.ContiguousBlockRange(scenes, draggedIds);
        // Same rules as beats: the ids must form a contiguous block, and a target inside the block
        // is refused as a no-op.
        if (end < 0 || targetIndex >= start && targetIndex <= end)
            return null;
        var targetGap = placement == ReorderPlacement.After ? targetIndex + 1 : targetIndex;
        var destinationSlot = DropIndexMath.GapToSlot(targetGap, start);
        return new ShiftSceneConsequenceCommand(() => _scene, scenes[start].Id, scenes[end].Id, destinationSlot);
    }

    public ObservableCollection<PotentialSceneChoice> AvailablePotentialScenes { get; } = new();

    /// <summary>
    /// Potential actions need the library, the workspace and its executor, and the scene must live
    /// in the story tree, the off-screen tree or the recycle bin.
    /// </summary>
    public bool HasPotentialActions =>
        _library is not null
        && _workspace is not null
        && _executeWorkspaceCommand is not null
        && (_library.StoryScenePosition.GetAllOfType<SceneData>().Any(scene => scene.Id == _scene.Id)
            || _library.OffScreenScenePosition.GetAllOfType<SceneData>().Any(scene => scene.Id == _scene.Id)
            || _libraryRecycleBin?.Items.Items.OfType<SceneData>().Any(scene => scene.Id == _scene.Id) == true);

    /// <summary>
    /// Swapping additionally requires the scene to be placed in the story or off-screen tree, so it
    /// is not offered from the recycle bin.
    /// </summary>
    public bool CanSwapPotentials =>
        _library is not null
        && (_library.StoryScenePosition.GetAllOfType<SceneData>().Any(scene => scene.Id == _scene.Id)
            || _library.OffScreenScenePosition.GetAllOfType<SceneData>().Any(scene => scene.Id == _scene.Id));

    [RelayCommand]
    private void SnapshotPotential()
    {
        if (HasPotentialActions is false || _library is null)
            return;

        ExecutePotentialCommand(new SnapshotPotentialCommand(
            () => _library, _scene.Id, null, ResolveLibraryRecycle));
    }

    partial void OnSelectedPotentialSceneChanged(PotentialSceneChoice? value)
    {
        if (value is null || _library is null)
            return;

        ExecutePotentialCommand(new AddPotentialCommand(
            () => _library, _scene.Id, value.Id, null, ResolveLibraryRecycle));
        SelectedPotentialScene = null;
    }

    private void OpenPotential(PotentialSceneId potentialId)
    {
        var target = _scene.Potentials.Items
            .FirstOrDefault(link => link.Id == potentialId)?.Data;
        if (target is not null)
            _navigateToScene?.Invoke(target.Id);
    }

    internal void OpenPotentialInWindow(PotentialSceneId potentialId, Avalonia.Visual launchSource)
    {
        if (_library is null)
            return;
        var target = _scene.Potentials.Items
            .FirstOrDefault(link => link.Id == potentialId)?.Data;
        if (target is null)
            return;
        // The main window view model is reached through the launching control's top level. A
        // control that is not inside the main window does nothing.
        if (Avalonia.Controls.TopLevel.GetTopLevel(launchSource)?.DataContext is not Shell
            .MainWindowViewModel main)
        {
            return;
        }

        // The existing editor for the target is reused when there is one, so the Writer opens on
        // the same draft document.
        var editor = main.Library.GetOrCreateSceneEditor(target, out _);
        main.Library.WriterService.OpenWriter(editor.Draft, launchSource, false);
    }

    internal void RemovePotentials(IReadOnlyList<PotentialSceneId> potentialIds)
    {
        // With no library, or an empty list, nothing runs.
        if (_library is null || potentialIds.Count == 0)
            return;

        // Duplicate ids are removed first so the same link is not removed twice. A single removal
        // runs as itself; several run as one batch, so one undo restores them all.
        var commands = potentialIds.Distinct()
            .Select(potentialId => (Command)new RemovePotentialCommand(
                () => _library, _scene.Id, potentialId, ResolveLibraryRecycle))
            .ToList();
        ExecutePotentialCommand(
            commands.Count == 1 ? commands[0] : new BatchCommand(commands));
    }

    private void RemovePotential(PotentialSceneId potentialId) =>
        RemovePotentials([potentialId]);

    private void OpenPotentialComparison(PotentialSceneId potentialId)
    {
        // Comparison detail is expansion state, not target data: mutually
        // exclusive across rows in one panel.
        foreach (var row in PotentialList.Entries)
            if (row.LinkId != potentialId)
                row.IsComparisonOpen = false;
    }

    private void SwapPotential(PotentialSceneId potentialId)
    {
        if (_library is null || _workspace is null)
            return;

        var alternateId = _scene.Potentials.Items
            .FirstOrDefault(link => link.Id == potentialId)
            ?.Data.Id;
        // The alternate's id is read before the swap, because the link it came from may change
        // once the swap runs.
        if (alternateId is null)
            return;

        if (ExecutePotentialCommand(new SwapPotentialCommand(
                () => _library, () => _workspace, _scene.Id, potentialId, ResolveLibraryRecycle)))
        {
            // Navigation follows only a successful swap, landing on the scene that took this one's
            // place.
            _navigateToScene?.Invoke(alternateId.Value);
        }
    }

    private bool ExecutePotentialCommand(Command command)
    {
        // Without a workspace executor every potential action reports failure.
        if (_executeWorkspaceCommand is null)
            return false;

        var result = _executeWorkspaceCommand(command);
        // Rows are reconciled only after a successful workspace command. A refused command leaves
        // both the domain and the rows unchanged.
        if (result.Success)
            ReconcilePotentials();
        return result.Success;
    }

    private void ReconcilePotentials()
    {
        var existingById = PotentialList.Entries.ToDictionary(row => row.LinkId);
        var orderedScenes = _scene.Potentials.Items.Select(link => link.Data).ToList();
        var folderContext = PotentialFolderContext();
        var rows = new List<ScenePotentialRowViewModel>(_scene.Potentials.Items.Count);
        foreach (var potential in _scene.Potentials.Items)
        {
            var row = existingById.GetValueOrDefault(potential.Id)
                ?? new ScenePotentialRowViewModel(
                    potential.Id, OpenPotential, SwapPotential, RemovePotential, OpenPotentialComparison);
            var contextLabel = PotentialContextLabel(potential.Data, orderedScenes, folderContext);
            // Each row compares this scene's summary with the alternate's, and lists the
            // structural differences between them.
            row.Sync(
                potential.Data.Title,
                SummarySnippet(_scene.Summary),
                SummarySnippet(potential.Data.Summary),
                contextLabel,
                PotentialDifferenceLabel(_scene, potential.Data));
            // Swap availability is the same for every row, because it depends only on where this
            // scene lives.
            row.CanSwap = CanSwapPotentials;
            rows.Add(row);
        }

        CollectionSync.SyncInPlace(PotentialList.Entries, rows);
        // The section's summary properties derive from the entries, so they are raised after the
        // in-place sync.
        PotentialList.NotifyEntriesChanged(); // collection-derived summary props
        ReconcilePotentialChoices();
        OnPropertyChanged(nameof(HasPotentialActions));
        OnPropertyChanged(nameof(CanSwapPotentials));
    }

    /// <summary>
    /// A potential's context label: empty unless its title is shared (case- and
    /// whitespace-insensitively) with another potential of this scene, in which
    /// case it is the name of the folder that holds it.
    /// </summary>
    private static string PotentialContextLabel(
        SceneData target,
        IReadOnlyList<SceneData> orderedScenes,
        IReadOnlyDictionary<SceneId, string> folderContext)
    {
        // The target itself is always counted, so a result of at least 2 means another potential
        // shares its trimmed title (ignoring case). Only then is the folder name needed to tell
        // them apart.
        if (orderedScenes.Count(scene =>
                string.Equals(scene.Title?.Trim(), target.Title?.Trim(), StringComparison.OrdinalIgnoreCase)) < 2)
        {
            return string.Empty;
        }

        // A potential that is not found in the potentials tree gets an empty label rather than
        // null.
        return folderContext.GetValueOrDefault(target.Id) ?? string.Empty;
    }

    private static string PotentialDifferenceLabel(SceneData current, SceneData alternate)
    {
        var current2 = SceneComparisonSnapshotFactory.Capture(current);
        var alternate2 = SceneComparisonSnapshotFactory.Capture(alternate);
        var differences = SceneStructureComparison.Compare(current2, alternate2);
        // An empty comparison shows "No differences."; otherwise the labels are joined with "; ".
        return differences.Count == 0
            ? "No differences."
            : string.Join("; ", differences.Select(difference => difference.Label));
    }

    private IReadOnlyDictionary<SceneId, string> PotentialFolderContext()
    {
        if (_library is null)
            return new Dictionary<SceneId, string>();
        // One traversal of the potentials tree.
        return SceneTreeTraversal
            .Traverse(_library.PotentialScenePosition)
            .Where(visit => visit.Scene is not null)
            .ToDictionary(visit => visit.Scene!.Id, visit => visit.Path.LastOrDefault() ?? string.Empty);
    }

    private void ReconcilePotentialChoices()
    {
        // When potential actions are unavailable the picker is emptied, so nothing can be chosen
        // that could not be executed.
        if (_library is null || HasPotentialActions is false)
        {
            AvailablePotentialScenes.Clear();
            return;
        }

        // Every scene already linked as a potential, from any root, is collected so it cannot be
        // offered again as a new link for this scene.
        var linkedTargetIds = _library.StoryScenePosition.GetAllOfType<SceneData>()
            .Concat(_library.OffScreenScenePosition.GetAllOfType<SceneData>())
            .Concat(_library.PotentialScenePosition.GetAllOfType<SceneData>())
            .SelectMany(scene => scene.Potentials.Items)
            .Select(link => link.Data.Id)
            .ToHashSet();

        var choices = _library.PotentialScenePosition.GetAllOfType<SceneData>()
            .Where(scene => scene.Id != _scene.Id)
            .Where(scene => linkedTargetIds.Contains(scene.Id) is false)
            .OrderBy(scene => scene.Title, StringComparer.OrdinalIgnoreCase)
            .Select(scene => new PotentialSceneChoice(
                scene.Id,
                string.IsNullOrWhiteSpace(scene.Title)
                    ? "Untitled scene"
                    : scene.Title))
            .ToList();
        CollectionSync.SyncInPlace(AvailablePotentialScenes, choices);
    }

    private bool CanReorderPotential(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        var command = BuildPotentialShift(draggedIds, targetId, placement);
        return command is not null && command.CanExecute().Success;
    }

    private bool ReorderPotential(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        var command = BuildPotentialShift(draggedIds, targetId, placement);
        // Potential reorders go through the workspace executor, not the pane history, because
        // potentials live in the cross-tree workspace history.
        return command is not null && ExecutePotentialCommand(command);
    }

    private ShiftPotentialCommand? BuildPotentialShift(
        IReadOnlyList<Guid> draggedIds,
        Guid targetId,
        ReorderPlacement placement)
    {
        // Without a library the shift command has nothing to resolve against, so reordering is
        // unavailable.
        if (_library is null || draggedIds.Count == 0)
            return null;
        var links = _scene.Potentials.Items;
        var targetIndex = UniqueListSearch.IndexOfById(links, targetId);
        if (targetIndex < 0)
            return null;
        var (start, end) = UniqueListSearch.ContiguousBlockRange(links, draggedIds);
        // Same contiguity and self-target rules as for beats and consequences, applied to the
        // potential links.
        if (end < 0 || targetIndex >= start && targetIndex <= end)
            return null;
        var targetGap = placement == ReorderPlacement.After ? targetIndex + 1 : targetIndex;
        var destinationSlot = DropIndexMath.GapToSlot(targetGap, start);
        return new ShiftPotentialCommand(() => _library, _scene.Id, links[start].Id, links[end].Id,
            destinationSlot, ResolveLibraryRecycle);
    }

    /// <summary>
    /// Potential commands resolve the recycle bin lazily, and throw only if one actually needs it
    /// while none was injected.
    /// </summary>
    private RecycleBin ResolveLibraryRecycle() => _libraryRecycleBin
        ?? throw new InvalidOperationException("The Library recycle bin is unavailable.");

    private static string SummarySnippet(string summary)
    {
        // Null, empty or whitespace summaries all show "No summary.".
        if (string.IsNullOrWhiteSpace(summary))
            return "No summary.";
        var flat = summary.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // The snippet is flattened to one line and capped at 96 characters. A 120-character
        // summary becomes its first 96 characters plus an ellipsis.
        return flat.Length <= 96 ? flat : flat[..96] + "…";
    }
}
