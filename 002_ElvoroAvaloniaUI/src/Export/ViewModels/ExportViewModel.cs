using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Export.Docx;
using Elvoro.AppDomain.Export.Fountain;
using Elvoro.AppDomain.Export.Scrivener;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shell.Ribbon.Scope;
using Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;
using Elvoro.Commands;
using Elvoro.Persistence.ReadableExport;
using Elvoro.Core.Ids;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Export.ViewModels;

/// <summary>Drives the Export tab, with no dialogs: save/copy actions are delegated to the view so it can
/// supply file or clipboard platform services.</summary>
public partial class ExportViewModel : ObservableObject
{
    /// <summary>
    /// Library and background-note changes to folder structure, lifecycle (add, remove, restore),
    /// ordering or content make both scope pickers reconcile against the current folder roots.
    /// </summary>
    private static readonly MutationInterest FolderStructureInterest = new(
        EntityKinds.Library | EntityKinds.BackgroundNote,
        ChangeAspects.Structure | ChangeAspects.Lifecycle | ChangeAspects.Ordering | ChangeAspects.Content);

    /// <summary>
    /// Only content changes to timelines make the chooser reconcile from the project in
    /// OnAfterAnyMutation.
    /// </summary>
    private static readonly MutationInterest TimelineNamingInterest = new(EntityKinds.Timeline, ChangeAspects.Content);

    /// <summary>
    /// All four services share the project's LibraryManager; the Markdown service runs directly in
    /// Recompute, while the other three capture a snapshot first and export it inside Task.Run.
    /// </summary>
    private readonly ExportService _exportService;
    private readonly DocxExportService _docxExportService;
    private readonly FountainExportService _fountainExportService;
    private readonly ScrivenerExportService _scrivenerExportService;
    private readonly ProjectManager _project;
    private readonly LibraryManager _libraryManager;
    private readonly IMutationEvents _mutationEvents;
    /// <summary>
    /// Handle returned by the constructor's subscription; until Teardown disposes it, every
    /// mutation reaches OnAfterAnyMutation.
    /// </summary>
    private readonly IDisposable _mutationSubscription;
    /// <summary>
    /// Optional; when null, CommitLiveEditsAndRecompute skips the commit and exports the model as
    /// it stands.
    /// </summary>
    private readonly ILiveEditCommitRegistry? _liveEditCommits;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Draft font read once at construction. It is the fallback when a saved document section has a
    /// null font, and it is the preferred website font when it is installed.
    /// </summary>
    private readonly string _defaultDocumentFontFamily;
    /// <summary>
    /// Filled on first read of DefaultWebsiteFontFamily, so the installed font list is queried at
    /// most once, and only when a Story Presentation is prepared with no saved font.
    /// </summary>
    private string? _defaultWebsiteFontFamily;

    [ObservableProperty]
    private bool _documentFirstLineIndent;

    [ObservableProperty]
    private bool _includeUndraftedManuscriptOutlines;

    [ObservableProperty]
    private bool _includeFountainMetadataSceneHeadings;

    [ObservableProperty]
    private bool _includeDocxComments;

    [ObservableProperty]
    private bool _onScreenOnly;

    [ObservableProperty]
    private bool _includeBackgroundNotes;

    [ObservableProperty]
    private bool _includeLibraryReference;

    [ObservableProperty]
    private ReadableWebsiteAppearance _websiteAppearance;

    /// <summary>
    /// Markdown text written by Recompute; Copy and Save pass this string to their delegates after
    /// the dialog is confirmed.
    /// </summary>
    [ObservableProperty]
    private string _exportedOutput = string.Empty;

    [ObservableProperty]
    private bool _websitePublishAsFolder;

    [ObservableProperty]
    private bool _websiteSeparateScenes;

    [ObservableProperty]
    private bool _websiteSeparateTags;

    [ObservableProperty]
    private bool _websiteSeparateNotes;

    [ObservableProperty]
    private ExportAlignmentChoice? _selectedAlignment;

    [ObservableProperty]
    private string _documentFontFamily = string.Empty;

    [ObservableProperty]
    private double _documentFontSize = 12;

    [ObservableProperty]
    private double _documentLineSpacing = 1;

    [ObservableProperty]
    private ExportDetailChoice? _selectedDetail;

    /// <summary>
    /// The attribute raises IsManuscriptProfile; the other profile-dependent flags are raised by
    /// hand in OnSelectedProfileChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManuscriptProfile))]
    private ExportProfileChoice? _selectedProfile;

    /// <summary>
    /// Null means no timeline filter: BuildOptions then passes null scene ids rather than a scene
    /// set.
    /// </summary>
    [ObservableProperty]
    private TimelineView? _selectedTimeline;

    /// <summary>
    /// Starts true, but PrepareForExport overwrites it from the saved section for each document
    /// target.
    /// </summary>
    [ObservableProperty]
    private bool _insertManuscriptSceneBreaks = true;
    public ObservableCollection<ExportDetailChoice> DetailChoices { get; } = new();

    public ObservableCollection<ExportProfileChoice> ProfileChoices { get; } = new();

    public ObservableCollection<ExportAlignmentChoice> AlignmentChoices { get; } = new();

    /// <summary>
    /// Every value of the enum, in declaration order, for the appearance picker.
    /// </summary>
    public IReadOnlyList<ReadableWebsiteAppearance> WebsiteAppearanceChoices { get; } = Enum.GetValues<ReadableWebsiteAppearance>();

    [ObservableProperty]
    private bool _websiteIncludeManuscript = true;

    [ObservableProperty]
    private bool _websiteIncludeTags = true;

    [ObservableProperty]
    private bool _websiteIncludeNotes = true;

    [ObservableProperty]
    private bool _websiteIncludeImages = true;

    /// <summary>
    /// Starting value only; PrepareForExport replaces it with the saved font or
    /// DefaultWebsiteFontFamily.
    /// </summary>
    [ObservableProperty]
    private string _websiteFontFamily = "Segoe UI";

    public ExportViewModel(ProjectManager project, IMutationEvents mutationEvents, ISettingsService settings, ILiveEditCommitRegistry? liveEditCommits = null)
    {
        _exportService = new ExportService(project.LibraryManager);
        _docxExportService = new DocxExportService(project.LibraryManager);
        _fountainExportService = new FountainExportService(project.LibraryManager);
        _scrivenerExportService = new ScrivenerExportService(project.LibraryManager);
        _project = project;
        _libraryManager = project.LibraryManager;
        // A null mutationEvents throws here, before any subscription is made.
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _defaultDocumentFontFamily = settings.Current.DraftFontFamily;
        _documentFontFamily = settings.Current.DraftFontFamily;
        _liveEditCommits = liveEditCommits;

        // Subscribes to everything and filters inside the handler, because the timeline presence
        // check in OnAfterAnyMutation must run on every change, not only on the two interests.
        _mutationSubscription = _mutationEvents.Subscribe(MutationInterest.Everything, OnAfterAnyMutation);

        // Order matters: the constructor picks DetailChoices[1] (Synopsis) and AlignmentChoices[0]
        // (Preserve) by index.
        DetailChoices.Add(new ExportDetailChoice(ExportDetail.Outline, "Outline"));
        DetailChoices.Add(new ExportDetailChoice(ExportDetail.Synopsis, "Synopsis"));
        DetailChoices.Add(new ExportDetailChoice(ExportDetail.Full, "Full"));

        ProfileChoices.Add(new ExportProfileChoice(ExportDocumentProfile.PlanningPacket, "Plan Outline"));
        ProfileChoices.Add(new ExportProfileChoice(ExportDocumentProfile.Manuscript, "Manuscript"));

        AlignmentChoices.Add(new ExportAlignmentChoice(ExportTextAlignment.Preserve, "Preserve"));
        AlignmentChoices.Add(new ExportAlignmentChoice(ExportTextAlignment.Left, "Left"));
        AlignmentChoices.Add(new ExportAlignmentChoice(ExportTextAlignment.Center, "Center"));
        AlignmentChoices.Add(new ExportAlignmentChoice(ExportTextAlignment.Right, "Right"));
        AlignmentChoices.Add(new ExportAlignmentChoice(ExportTextAlignment.Justify, "Justify"));
        HasTimelines = _project.WorkspaceManager.HasChoiceFocuses();
        // The callback writes the chooser's pick into SelectedTimeline, so choosing a timeline in
        // the chooser changes the export scope.
        TimelineChooser = TimelineChooserVm.BuildWithForkGroups(project.WorkspaceManager, project.TimelineManager, tv => SelectedTimeline = tv);
        // Both pickers get no-op change callbacks; their selected folder ids are read only when
        // BuildOptions runs.
        FolderPicker = new FolderScopePickerVm(project.LibraryManager.StoryScenePosition, () => { });
        BackgroundNoteFolderPicker = new FolderScopePickerVm(project.LibraryManager.BackgroundNoteRoot, () => { });
        // This assignment already runs OnSelectedProfileChanged, so the profile-dependent flags
        // are raised during construction with Manuscript selected.
        SelectedProfile = ProfileChoices.First(choice => choice.Profile == ExportDocumentProfile.Manuscript);
        SelectedAlignment = AlignmentChoices[0];
        // Starts from the chooser's own initial selection, which may be null.
        SelectedTimeline = TimelineChooser.SelectedTimeline;
        SelectedDetail = DetailChoices[1];
    }

    public TimelineChooserVm TimelineChooser { get; private set; }
    public FolderScopePickerVm FolderPicker { get; }

    public FolderScopePickerVm BackgroundNoteFolderPicker { get; }

    public bool HasTimelines { get; private set; }
    /// <summary>
    /// Either source is enough: a workspace with choice focuses or a story picker with folders
    /// turns scope controls on.
    /// </summary>
    public bool HasScopeControls => HasTimelines || FolderPicker.HasFolders;
    /// <summary>
    /// With a null profile both IsManuscriptProfile and IsPlanningProfile are false, which hides
    /// every profile-dependent option.
    /// </summary>
    public bool IsManuscriptProfile => SelectedProfile?.Profile == ExportDocumentProfile.Manuscript;

    public bool IsPlanningProfile => SelectedProfile?.Profile == ExportDocumentProfile.PlanningPacket;

    /// <summary>
    /// Set only by PrepareForExport. The dialog text and all Shows flags below derive from it, and
    /// PrepareForExport raises their notifications once it finishes.
    /// </summary>
    public ExportSettingsTarget SettingsTarget { get; private set; } = ExportSettingsTarget.Markdown;

    public string SettingsDialogTitle => SettingsTarget switch
    {
        ExportSettingsTarget.Markdown => "Export Markdown",
        ExportSettingsTarget.Docx => "Export Word document",
        ExportSettingsTarget.Fountain => "Export Fountain screenplay",
        ExportSettingsTarget.Scrivener => "Export Scrivener transfer",
        ExportSettingsTarget.StoryPresentation => "Export Story Presentation",
        _ => "Export"
    };

    public string SettingsDialogDescription => SettingsTarget switch
    {
        ExportSettingsTarget.Markdown => "Choose the export content, scope, and formatting before continuing.",
        ExportSettingsTarget.Docx => "Choose the export content, scope, and formatting before continuing.",
        ExportSettingsTarget.Fountain => "Choose the export content, scope, and formatting before continuing.",
        ExportSettingsTarget.Scrivener => "Choose the export content, scope, and formatting before continuing.",
        ExportSettingsTarget.StoryPresentation => "Choose what this browser-ready presentation contains and how it is organized.",
        _ => string.Empty
    };

    /// <summary>
    /// Needs both a document target and something to scope by; for example, Fountain with no
    /// timelines and no folders gives false.
    /// </summary>
    public bool ShowsStoryScope => HasScopeControls && SettingsTarget is ExportSettingsTarget.Markdown or ExportSettingsTarget.Docx or ExportSettingsTarget.Fountain or ExportSettingsTarget.Scrivener;
    /// <summary>
    /// Scrivener is excluded because PrepareForExport forces the Manuscript profile for it.
    /// </summary>
    public bool ShowsDocumentProfile => SettingsTarget is ExportSettingsTarget.Markdown or ExportSettingsTarget.Docx or ExportSettingsTarget.Fountain;
    public bool ShowsAlignment => SettingsTarget is ExportSettingsTarget.Markdown or ExportSettingsTarget.Docx or ExportSettingsTarget.Scrivener;
    public bool ShowsTypography => SettingsTarget is ExportSettingsTarget.Docx or ExportSettingsTarget.Scrivener;
    public bool ShowsSceneVisibility => ShowsStoryScope;
    /// <summary>
    /// The pattern binds before &amp;&amp;, so this reads as (Markdown or Docx) and the planning
    /// profile; Fountain and Scrivener never show it.
    /// </summary>
    public bool ShowsPlanningReferences => SettingsTarget is ExportSettingsTarget.Markdown or ExportSettingsTarget.Docx && IsPlanningProfile;
    /// <summary>
    /// Scrivener shows these options even without scope controls; other targets need both story
    /// scope and the Manuscript profile.
    /// </summary>
    public bool ShowsManuscriptOptions => SettingsTarget is ExportSettingsTarget.Scrivener || (ShowsStoryScope && IsManuscriptProfile);
    public bool ShowsUndraftedOption => SettingsTarget is ExportSettingsTarget.Scrivener || (ShowsStoryScope && IsManuscriptProfile);
    /// <summary>
    /// Read as (Markdown, Docx or Fountain) and the Manuscript profile; Scrivener and Story
    /// Presentation never show it.
    /// </summary>
    public bool ShowsSceneBreakOption => SettingsTarget is ExportSettingsTarget.Markdown or ExportSettingsTarget.Docx or ExportSettingsTarget.Fountain && IsManuscriptProfile;
    public bool ShowsFountainHeadingOption => SettingsTarget == ExportSettingsTarget.Fountain && IsManuscriptProfile;
    public bool ShowsDocxCommentsOption => SettingsTarget is ExportSettingsTarget.Docx or ExportSettingsTarget.Scrivener;
    public bool IsStoryPresentationTarget => SettingsTarget == ExportSettingsTarget.StoryPresentation;

    /// <summary>
    /// The ??= caches the first computed value for the life of the view model.
    /// </summary>
    private string DefaultWebsiteFontFamily => _defaultWebsiteFontFamily ??= ComputeDefaultWebsiteFontFamily();

    /// <summary>
    /// Prefers the draft font when the installed names contain it, ignoring case, and otherwise
    /// takes the first installed name. For example, a draft font "georgia" matching an installed
    /// "Georgia" returns "georgia" as written.
    /// </summary>
    private string ComputeDefaultWebsiteFontFamily()
    {
        var installed = FontPickerControl.GetInstalledFontFamilyNames();
        return installed.Contains(_defaultDocumentFontFamily, StringComparer.OrdinalIgnoreCase)
            ? _defaultDocumentFontFamily
            : installed.First();
    }

    /// <summary>
    /// Generated hook for SelectedProfile; it raises every derived flag that reads the profile
    /// except IsManuscriptProfile, which the attribute already covers.
    /// </summary>
    partial void OnSelectedProfileChanged(ExportProfileChoice? value)
    {
        OnPropertyChanged(nameof(IsPlanningProfile));
        OnPropertyChanged(nameof(ShowsPlanningReferences));
        OnPropertyChanged(nameof(ShowsManuscriptOptions));
        OnPropertyChanged(nameof(ShowsUndraftedOption));
        OnPropertyChanged(nameof(ShowsSceneBreakOption));
        OnPropertyChanged(nameof(ShowsFountainHeadingOption));
    }

    /// <summary>Loads the remembered options for the selected destination without publishing the dialog.
    /// Cancelling the dialog must leave the saved defaults untouched.</summary>
    internal void PrepareForExport(ExportSettingsTarget target)
    {
        SettingsTarget = target;
        // A missing defaults section becomes a fresh object that is not attached to settings, so
        // nothing is saved while preparing.
        var defaults = _settings.Current.ExportDefaults ?? new ExportSettingsDefaults();
        if (target == ExportSettingsTarget.StoryPresentation)
        {
            // This branch sets only the website properties. Document options, the timeline and
            // both folder pickers keep whatever values they last held.
            var website = defaults.StoryPresentation ?? new ExportWebsiteSettings();
            WebsiteIncludeManuscript = website.IncludeManuscript;
            WebsiteIncludeTags = website.IncludeTags;
            WebsiteIncludeNotes = website.IncludeNotes;
            WebsiteIncludeImages = website.IncludeImages;
            // Parses ignoring case; a missing or unknown name falls back to the enum's default
            // value.
            WebsiteAppearance = Enum.TryParse<ReadableWebsiteAppearance>(website.Appearance, true, out var appearance) ? appearance : default;
            // A null, empty or whitespace font falls back to the installed-font default.
            WebsiteFontFamily = string.IsNullOrWhiteSpace(website.FontFamily) ? DefaultWebsiteFontFamily : website.FontFamily;
            WebsitePublishAsFolder = website.PublishAsFolder;
            WebsiteSeparateScenes = website.SeparateScenes;
            WebsiteSeparateTags = website.SeparateTags;
            WebsiteSeparateNotes = website.SeparateNotes;
        }
        else
        {
        var document = DefaultsFor(target, defaults);
        // Scrivener always gets Manuscript whatever was saved; the other targets use their saved
        // profile.
        SelectedProfile = ProfileChoices.First(choice => choice.Profile == (target == ExportSettingsTarget.Scrivener ? ExportDocumentProfile.Manuscript : document.DocumentProfile));
        // A saved detail with no matching choice falls back to Synopsis, and on the next line an
        // unmatched alignment falls back to Preserve.
        SelectedDetail = DetailChoices.FirstOrDefault(choice => choice.Detail == document.Detail) ?? DetailChoices.First(choice => choice.Detail == ExportDetail.Synopsis);
        SelectedAlignment = AlignmentChoices.FirstOrDefault(choice => choice.Alignment == document.TextAlignment) ?? AlignmentChoices.First(choice => choice.Alignment == ExportTextAlignment.Preserve);
        OnScreenOnly = document.OnScreenOnly;
        IncludeBackgroundNotes = document.IncludeBackgroundNotes;
        IncludeLibraryReference = document.IncludeLibraryReference;
        IncludeUndraftedManuscriptOutlines = document.IncludeUndraftedManuscriptOutlines;
        InsertManuscriptSceneBreaks = document.InsertManuscriptSceneBreaks;
        IncludeFountainMetadataSceneHeadings = document.IncludeFountainMetadataSceneHeadings;
        IncludeDocxComments = document.IncludeDocxComments;
        // Only a null font falls back to the draft font; an empty saved string is kept as is.
        DocumentFontFamily = document.DocumentFontFamily ?? _defaultDocumentFontFamily;
        DocumentFontSize = document.DocumentFontSize;
        DocumentLineSpacing = document.DocumentLineSpacing;
        DocumentFirstLineIndent = document.DocumentFirstLineIndent;
        // Clear first, so a saved id that no longer resolves leaves no timeline chosen and the
        // export unfiltered.
        TimelineChooser.SyncSelection(null);
        SelectedTimeline = null;
        // The id is stored as a "D"-format string by PersistChoices; a null or unparseable value
        // skips the restore.
        if (Guid.TryParse(document.SelectedTimelineId, out var timelineId))
        {
            // The entry is found by raw Guid, then resolved against the current workspace from its
            // picked focus ids; either step can yield null.
            var entry = _project.TimelineManager.Entries.FirstOrDefault(candidate => candidate.Id.Value == timelineId);
            var timeline = entry == null ? null : _project.TimelineManager.Resolve(_project.WorkspaceManager, entry.PickedChoiceFocusIds);
            if (timeline != null)
            {
                TimelineChooser.SyncSelection(timeline);
                // Read back from the chooser rather than using timeline directly, so
                // SelectedTimeline matches what the chooser actually selected.
                SelectedTimeline = TimelineChooser.SelectedTimeline;
            }
        }

        // Reset before restoring so folders checked for an earlier target do not carry over. A
        // null list keeps the reset state, while a non-null list, even an empty one, goes to
        // RestoreCheckedFolderIds.
        FolderPicker.ResetCommand.Execute(null);
        if (document.CheckedFolderIds != null)
        {
            FolderPicker.RestoreCheckedFolderIds(ParseIds(document.CheckedFolderIds));
        }

        BackgroundNoteFolderPicker.ResetCommand.Execute(null);
        if (document.BackgroundNoteCheckedFolderIds != null)
        {
            BackgroundNoteFolderPicker.RestoreCheckedFolderIds(ParseIds(document.BackgroundNoteCheckedFolderIds));
        }
        }

        // Raised after both branches, because switching target can change every flag even when the
        // profile did not change.
        OnPropertyChanged(nameof(SettingsDialogTitle));
        OnPropertyChanged(nameof(SettingsDialogDescription));
        OnPropertyChanged(nameof(ShowsStoryScope));
        OnPropertyChanged(nameof(ShowsDocumentProfile));
        OnPropertyChanged(nameof(ShowsAlignment));
        OnPropertyChanged(nameof(ShowsTypography));
        OnPropertyChanged(nameof(ShowsSceneVisibility));
        OnPropertyChanged(nameof(ShowsPlanningReferences));
        OnPropertyChanged(nameof(ShowsManuscriptOptions));
        OnPropertyChanged(nameof(ShowsUndraftedOption));
        OnPropertyChanged(nameof(ShowsSceneBreakOption));
        OnPropertyChanged(nameof(ShowsFountainHeadingOption));
        OnPropertyChanged(nameof(ShowsDocxCommentsOption));
        OnPropertyChanged(nameof(IsStoryPresentationTarget));
    }
    /// <summary>
    /// Drops strings that are not valid Guids and collapses duplicates; for example, ["x", g, g]
    /// gives the set {g}.
    /// </summary>
    private static IReadOnlySet<Guid> ParseIds(IEnumerable<string> ids)
        => ids.Select(id => Guid.TryParse(id, out var guid) ? (Guid?)guid : null).Where(id => id != null).Select(id => id!.Value).ToHashSet();
    /// <summary>
    /// Only the four document targets have document settings. StoryPresentation is handled
    /// separately by its caller, and reaching here with it throws.
    /// </summary>
    private static ExportDocumentSettings DefaultsFor(ExportSettingsTarget target, ExportSettingsDefaults exportDefaults) => target switch
    {
        ExportSettingsTarget.Markdown => exportDefaults.Markdown ?? new ExportDocumentSettings(),
        ExportSettingsTarget.Docx => exportDefaults.Docx ?? new ExportDocumentSettings(),
        ExportSettingsTarget.Fountain => exportDefaults.Fountain ?? new ExportDocumentSettings(),
        ExportSettingsTarget.Scrivener => exportDefaults.Scrivener ?? new ExportDocumentSettings(),
        _ => throw new ArgumentOutOfRangeException(nameof(target), target, "The target is not document-oriented.")
    };

    /// <summary>
    /// Works on a clone of the current settings and hands the whole object to Apply.
    /// ChooseOptionsAsync calls it only after the dialog is confirmed or when no dialog delegate is
    /// set.
    /// </summary>
    private void PersistChoices(ExportSettingsTarget target)
    {
        var settings = _settings.Current.Clone();
        settings.ExportDefaults ??= new ExportSettingsDefaults();
        if (target == ExportSettingsTarget.StoryPresentation)
        {
            // Replaces the whole website section with the current properties rather than patching
            // the saved one.
            settings.ExportDefaults.StoryPresentation = new ExportWebsiteSettings
            {
                IncludeManuscript = WebsiteIncludeManuscript,
                IncludeTags = WebsiteIncludeTags,
                IncludeNotes = WebsiteIncludeNotes,
                IncludeImages = WebsiteIncludeImages,
                PublishAsFolder = WebsitePublishAsFolder,
                SeparateScenes = WebsiteSeparateScenes,
                SeparateTags = WebsiteSeparateTags,
                SeparateNotes = WebsiteSeparateNotes,
                Appearance = WebsiteAppearance.ToString(),
                FontFamily = WebsiteFontFamily
            };
            _settings.Apply(settings);
            return;
        }
        // A target with no saved section gets a fresh one attached here, so the choices below are
        // written back.
        var document = target switch
        {
            ExportSettingsTarget.Markdown => settings.ExportDefaults.Markdown ??= new ExportDocumentSettings(),
            ExportSettingsTarget.Docx => settings.ExportDefaults.Docx ??= new ExportDocumentSettings(),
            ExportSettingsTarget.Fountain => settings.ExportDefaults.Fountain ??= new ExportDocumentSettings(),
            ExportSettingsTarget.Scrivener => settings.ExportDefaults.Scrivener ??= new ExportDocumentSettings(),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, "The target is not document-oriented.")
        };
        // A null selection is written as Manuscript, Synopsis or Preserve; the last two match the
        // fallbacks PrepareForExport uses when reading.
        document.DocumentProfile = SelectedProfile?.Profile ?? ExportDocumentProfile.Manuscript;
        document.Detail = SelectedDetail?.Detail ?? ExportDetail.Synopsis;
        document.TextAlignment = SelectedAlignment?.Alignment ?? ExportTextAlignment.Preserve;
        document.OnScreenOnly = OnScreenOnly;
        document.IncludeBackgroundNotes = IncludeBackgroundNotes;
        document.IncludeLibraryReference = IncludeLibraryReference;
        document.IncludeUndraftedManuscriptOutlines = IncludeUndraftedManuscriptOutlines;
        document.InsertManuscriptSceneBreaks = InsertManuscriptSceneBreaks;
        document.DocumentFontFamily = DocumentFontFamily;
        document.DocumentFontSize = DocumentFontSize;
        document.DocumentLineSpacing = DocumentLineSpacing;
        document.DocumentFirstLineIndent = DocumentFirstLineIndent;
        document.IncludeFountainMetadataSceneHeadings = IncludeFountainMetadataSceneHeadings;
        document.IncludeDocxComments = IncludeDocxComments;
        // "D" format round-trips through Guid.TryParse in PrepareForExport; null when no timeline
        // is chosen, so the next prepare restores none.
        document.SelectedTimelineId = SelectedTimeline?.Id.Value.ToString("D");
        // Always writes a fresh non-null collection, even when nothing is checked, so the next
        // PrepareForExport restores exactly this empty set.
        document.CheckedFolderIds = [.. FolderPicker.CaptureCheckedFolderIds().Select(id => id.ToString("D"))];
        document.BackgroundNoteCheckedFolderIds = [.. BackgroundNoteFolderPicker.CaptureCheckedFolderIds().Select(id => id.ToString("D"))];
        _settings.Apply(settings);
    }

    /// <summary>Writes the exported text to a path the user chooses.
    /// Supplied by the export view, which opens the platform file-save dialog.</summary>
    public Func<string, Task>? SaveDelegate { get; set; }

    /// <summary>Puts the exported text on the clipboard. Supplied by the export view, which owns the
    /// platform clipboard reference.</summary>
    public Func<string, Task>? CopyDelegate { get; set; }

    /// <summary>Opens a Word (.docx) save dialog and writes the given bytes. Supplied by the export view.</summary>
    public Func<byte[], Task>? ExportDocxDelegate { get; set; }
    /// <summary>
    /// Receives the Fountain text built by ExportFountain; while null, that command returns before
    /// showing the dialog.
    /// </summary>
    public Func<string, Task>? ExportFountainDelegate { get; set; }

    /// <summary>Writes a complete Scrivener transfer generated after export options are confirmed.</summary>
    public Func<ScrivenerTransferPlan, Task>? ExportScrivenerTransferDelegate { get; set; }
    /// <summary>Exports the whole project as browser-readable web pages.</summary>
    public Func<Task>? ExportProjectWebsiteDelegate { get; set; }

    /// <summary>Shows the export options dialog after its controls are prepared from remembered choices.</summary>
    public Func<ExportSettingsTarget, Task<bool>>? ChooseOptionsDelegate { get; set; }

    /// <summary>The Export Viewer command, forwarded from the main chrome.</summary>
    public IAsyncRelayCommand? ExportViewerCommand { get; internal set; }

    /// <summary>Writes the complete folder/file website and streams embedded images. Supplied by the
    /// export view, which owns platform file/folder dialogs.</summary>
    internal Func<string, DateTimeOffset, Elvoro.Persistence.ReadableExport.ReadableWebsiteOptions, System.Threading.CancellationToken, Task>? PublishProjectHtmlAsync { get; set; }

    /// <summary>
    /// Packs the website properties positionally, so the argument order must match the
    /// ReadableWebsiteOptions constructor.
    /// </summary>
    internal Elvoro.Persistence.ReadableExport.ReadableWebsiteOptions BuildWebsiteOptions()
    {
        return new Elvoro.Persistence.ReadableExport.ReadableWebsiteOptions(
            WebsiteIncludeManuscript,
            WebsiteIncludeTags,
            WebsiteIncludeNotes,
            WebsiteIncludeImages,
            WebsitePublishAsFolder,
            WebsiteSeparateScenes,
            WebsiteSeparateTags,
            WebsiteSeparateNotes,
            WebsiteAppearance,
            WebsiteFontFamily);
    }

    /// <summary>
    /// Runs three independent checks; a single change set can trigger all of them.
    /// </summary>
    private void OnAfterAnyMutation(ChangeSet changeSet)
    {
        if (FolderStructureInterest.Matches(changeSet))
        {
            // The pickers reconcile against the current roots on the library manager, not against
            // anything carried in the change set.
            FolderPicker.Reconcile(_libraryManager.StoryScenePosition);
            BackgroundNoteFolderPicker.ReconcileBackgroundNotes(_libraryManager.BackgroundNoteRoot);
            OnPropertyChanged(nameof(HasScopeControls));
            OnPropertyChanged(nameof(ShowsStoryScope));
        }
        // Rechecked on every mutation whatever its kind; notifications are raised only when the
        // value actually flips.
        var hasTimelines = _project.WorkspaceManager.HasChoiceFocuses();
        if (HasTimelines != hasTimelines)
        {
            HasTimelines = hasTimelines;
            OnPropertyChanged(nameof(HasTimelines));
            OnPropertyChanged(nameof(HasScopeControls));
            OnPropertyChanged(nameof(ShowsStoryScope));
        }
        if (TimelineNamingInterest.Matches(changeSet))
        {
            TimelineChooser.ReconcileFromProject();
        }
    }

    /// <summary>
    /// After this, mutations no longer reach the view model; its current state stays as it is.
    /// </summary>
    public void Teardown()
    {
        _mutationSubscription.Dispose();
    }

    /// <summary>Rebuilds the export-local timeline chooser for the current workspace, keeping the previous
    /// timeline selection where it still resolves, and reconciles the folder pickers.</summary>
    internal void SwitchWorkspace()
    {
        // Captured first because the new chooser's callback and the assignment below overwrite
        // SelectedTimeline.
        var previousTimelineId = SelectedTimeline?.Id;
        var chooser = TimelineChooserVm.BuildWithForkGroups(_project.WorkspaceManager, _project.TimelineManager, tv => SelectedTimeline = tv);
        // The same timeline id is resolved against the new workspace; if the entry is gone or does
        // not resolve, the chooser is synced to null.
        var entry = previousTimelineId is { } id ? _project.TimelineManager.Entries.FirstOrDefault(candidate => candidate.Id == id) : null;
        var previous = entry is null ? null : _project.TimelineManager.Resolve(_project.WorkspaceManager, entry.PickedChoiceFocusIds);
        chooser.SyncSelection(previous);
        // The property has a private setter and no generated notification, so the view is told
        // about the new chooser by hand below.
        TimelineChooser = chooser;
        SelectedTimeline = chooser.SelectedTimeline;
        OnPropertyChanged(nameof(TimelineChooser));

        FolderPicker.Reconcile(_libraryManager.StoryScenePosition);
        BackgroundNoteFolderPicker.ReconcileBackgroundNotes(_libraryManager.BackgroundNoteRoot);
        // Unlike OnAfterAnyMutation, this notifies unconditionally, since a new workspace can
        // change scope controls even when the flag is unchanged.
        HasTimelines = _project.WorkspaceManager.HasChoiceFocuses();
        OnPropertyChanged(nameof(HasTimelines));
        OnPropertyChanged(nameof(HasScopeControls));
        OnPropertyChanged(nameof(ShowsStoryScope));
    }

    /// <summary>
    /// Leaves ExportedOutput untouched when BuildOptions returns null, so the text from the
    /// previous run remains.
    /// </summary>
    private void Recompute()
    {
        var options = BuildOptions();
        if (options == null)
        {
            return;
        }

        ExportedOutput = _exportService.Export(options);
    }

    /// <summary>
    /// Returns null when detail, profile or alignment is unset. With a timeline chosen, the scene
    /// filter is the set of that timeline's scene data ids as raw Guids; without one it is null,
    /// meaning every scene.
    /// </summary>
    private ExportOptions? BuildOptions()
    {
        if (SelectedDetail == null || SelectedProfile == null || SelectedAlignment == null)
        {
            return null;
        }

        var timeline = SelectedTimeline;
        HashSet<Guid>? selectedSceneIds = timeline == null
            ? null
            : [.. _project.WorkspaceManager.SceneDataIdsForTimeline(timeline).Select(id => id.Value)];
        // Positional arguments, so their order must match the ExportOptions constructor.
        return new ExportOptions(
            SelectedDetail.Detail,
            OnScreenOnly,
            selectedSceneIds,
            FolderPicker.SelectedFolderIds,
            SelectedProfile.Profile,
            SelectedAlignment.Alignment,
            IncludeUndraftedManuscriptOutlines,
            InsertManuscriptSceneBreaks,
            DocumentFontFamily,
            DocumentFontSize,
            DocumentLineSpacing,
            DocumentFirstLineIndent,
            IncludeFountainMetadataSceneHeadings,
            IncludeDocxComments,
            IncludeBackgroundNotes,
            BackgroundNoteFolderPicker.SelectedFolderIds,
            IncludeLibraryReference);
    }

    /// <summary>Surfaces a brief user-facing notice when an export fails, in place of the action's own
    /// success message. Supplied by the export view, which owns the inline notice line.</summary>
    public Action<string>? ReportFailureDelegate { get; set; }

    /// <summary>Runs an export action, swallowing cancellation of its platform save/copy dialog as the user
    /// changing their mind rather than a failure, and turning any other error into an inline notice.</summary>
    private async Task RunExportAsync(Func<Task> exportBody, string failureMessage)
    {
        // Both catch clauses end the export quietly, so a caller awaiting the command sees
        // completion either way.
        try
        {
            await exportBody();
        }
        catch (OperationCanceledException)
        {
            // The platform dialog wraps a user-cancelled save/copy as a cancellation; that is the user's
            // choice, not an error, so nothing is reported and no success message appears.
        }
        catch (Exception)
        {
            // Each command supplies its own message; with no delegate set, the error is swallowed
            // with no notice.
            ReportFailureDelegate?.Invoke(failureMessage);
        }
    }

    /// <summary>
    /// A null delegate returns before any dialog is shown. Committing live edits happens after
    /// confirmation, so pending editor text reaches the model before Recompute reads it.
    /// </summary>
    [RelayCommand]
    private Task CopyToClipboard() => RunExportAsync(async () =>
    {
        var completeExport = CopyDelegate;
        if (completeExport is null || !await ChooseOptionsAsync(ExportSettingsTarget.Markdown))
        {
            return;
        }
        // Rebuilds ExportedOutput from the options just confirmed and saved.
        CommitLiveEditsAndRecompute();
        await completeExport(ExportedOutput);
    }, "Elvoro could not build the export to copy. The current project remains unchanged.");

    [RelayCommand]
    private Task Save() => RunExportAsync(async () =>
    {
        var completeExport = SaveDelegate;
        if (completeExport is null || !await ChooseOptionsAsync(ExportSettingsTarget.Markdown))
        {
            return;
        }
        CommitLiveEditsAndRecompute();
        await completeExport(ExportedOutput);
    }, "Elvoro could not build the exported story. The current project remains unchanged.");

    /// <summary>
    /// CommitLiveEditsAndRecompute also rebuilds the Markdown text; BuildOptions is then called
    /// again for the Word service and yields null if a selection is missing.
    /// </summary>
    [RelayCommand]
    private Task ExportDocx() => RunExportAsync(async () =>
    {
        var completeExport = ExportDocxDelegate;
        if (completeExport is null || !await ChooseOptionsAsync(ExportSettingsTarget.Docx))
        {
            return;
        }
        CommitLiveEditsAndRecompute();
        var options = BuildOptions();
        if (options == null)
        {
            return;
        }
        // Capture the project model once, so the blocking document work below can run on a background
        // thread without racing live project mutation.
        var snapshot = _docxExportService.CaptureSnapshot(options);
        // The snapshot is captured on the calling thread; only the export from that snapshot moves
        // into Task.Run.
        var bytes = await Task.Run(() => _docxExportService.Export(snapshot, options));
        await completeExport(bytes);
    }, "Elvoro could not build the Word document. The current project remains unchanged.");

    [RelayCommand]
    private Task ExportFountain() => RunExportAsync(async () =>
    {
        var completeExport = ExportFountainDelegate;
        if (completeExport is null || !await ChooseOptionsAsync(ExportSettingsTarget.Fountain))
        {
            return;
        }
        CommitLiveEditsAndRecompute();
        var options = BuildOptions();
        if (options == null)
        {
            return;
        }
        // Same snapshot-then-background pattern as the Word export, producing the text passed to
        // ExportFountainDelegate.
        var snapshot = _fountainExportService.CaptureSnapshot(options);
        var content = await Task.Run(() => _fountainExportService.Export(snapshot, options));
        await completeExport(content);
    }, "Elvoro could not build the Fountain screenplay. The current project remains unchanged.");

    [RelayCommand]
    private Task ExportScrivenerTransfer() => RunExportAsync(async () =>
    {
        var completeExport = ExportScrivenerTransferDelegate;
        if (completeExport is null || !await ChooseOptionsAsync(ExportSettingsTarget.Scrivener))
        {
            return;
        }
        CommitLiveEditsAndRecompute();
        var options = BuildOptions();
        if (options == null)
        {
            return;
        }
        // The transfer is captured on the calling thread, and the plan is built from it on a
        // background thread.
        var snapshot = _scrivenerExportService.CaptureTransfer(options);
        var plan = await Task.Run(() => _scrivenerExportService.ExportTransfer(snapshot, options));
        await completeExport(plan);
    }, "Elvoro could not build the Scrivener transfer. The current project remains unchanged.");

    /// <summary>
    /// Not wrapped in RunExportAsync, so exceptions are not turned into a notice; it also neither
    /// commits live edits nor recomputes.
    /// </summary>
    [RelayCommand]
    private async Task ExportProjectWebsite()
    {
        if (ExportProjectWebsiteDelegate is null || !await ChooseOptionsAsync(ExportSettingsTarget.StoryPresentation))
        {
            return;
        }
        await ExportProjectWebsiteDelegate();
    }

    /// <summary>
    /// Cancelling returns false before PersistChoices, so saved defaults stay unchanged, although
    /// the properties keep the values PrepareForExport loaded. With no dialog delegate, the loaded
    /// defaults are saved back and the export goes ahead.
    /// </summary>
    private async Task<bool> ChooseOptionsAsync(ExportSettingsTarget target)
    {
        PrepareForExport(target);
        if (ChooseOptionsDelegate is { } choose && !await choose(target))
        {
            return false;
        }
        PersistChoices(target);
        return true;
    }
    /// <summary>
    /// Commit runs first so Recompute sees in-progress edits; with no commit registry, only
    /// Recompute runs.
    /// </summary>
    private void CommitLiveEditsAndRecompute()
    {
        _liveEditCommits?.CommitLiveEdits();
        Recompute();
    }
}
