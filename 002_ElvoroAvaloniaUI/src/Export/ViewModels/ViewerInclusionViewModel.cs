/*
 * Keeps the author's choice of which viewer sections an export carries as one set of
 * ViewerSectionKind values, owned by ViewerInclusionViewModel. The constructor builds the section
 * and row view models, and every row reads and writes that set through its owner. A checkbox
 * setter goes through SetIncluded and a preset choice goes through Apply. Both end in Publish,
 * which refreshes every row, re-derives the matching preset, raises SummaryText and persists.
 * Restore loads the stored choice once at construction without writing it back. Settings reach one
 * ViewerExportSettings slot through two caller-supplied delegates.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Settings;
using Elvoro.Viewer.Contracts;

namespace Elvoro.AvaloniaUI.Export.ViewModels;

/// <summary>
/// Which sections a readable artifact carries. Each <see cref="Rows"/> entry maps to exactly one <see cref="ViewerSectionKind"/> member, so a new
/// section is one enum member, one row, and nothing else.
/// </summary>
public sealed partial class ViewerInclusionViewModel : ObservableObject
{
    private readonly ISettingsService _settings;
    /// <summary>
    /// Picks this view model's ViewerExportSettings out of ExportSettingsDefaults and may return
    /// null; Restore and Persist both handle a null slot.
    /// </summary>
    private readonly Func<ExportSettingsDefaults, ViewerExportSettings> _readSlot;
    private readonly Action<ExportSettingsDefaults, ViewerExportSettings> _writeSlot;
    /// <summary>
    /// The one record of what is included; rows hold no state of their own and read this through
    /// Includes.
    /// </summary>
    private readonly HashSet<ViewerSectionKind> _included = [];
    /// <summary>
    /// Set while Publish or Restore assigns SelectedPreset, so OnSelectedPresetChanged does not
    /// treat that assignment as a new user choice.
    /// </summary>
    private bool _isApplying;

    public ViewerInclusionViewModel(
        ISettingsService settings,
        Func<ExportSettingsDefaults, ViewerExportSettings> readSlot,
        Action<ExportSettingsDefaults, ViewerExportSettings> writeSlot)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _readSlot = readSlot ?? throw new ArgumentNullException(nameof(readSlot));
        _writeSlot = writeSlot ?? throw new ArgumentNullException(nameof(writeSlot));

        // Sections must exist before Rows is flattened from them, and both must exist before
        // Restore, which refreshes rows and relies on Rows.
        Sections = BuildSections(this);
        // A section's toggle comes before its children, and the reading surface has no toggle.
        // That gives twelve rows: five reading-surface rows, then Library and its five children,
        // then Workspace.
        Rows = [.. Sections.SelectMany(section => section.Toggle is null ? (IEnumerable<ViewerInclusionRowViewModel>)section.Children : [section.Toggle, .. section.Children])];

        Restore();
    }

    /// <summary>Every section in presentation order. Each one that can be switched off leads with its own tick-box toggle, so a component is never described by a more distant tick-box up the page.</summary>
    public IReadOnlyList<ViewerInclusionSectionViewModel> Sections { get; }

    /// <summary>Every checkbox in presentation order, toggle leading each section.</summary>
    public IReadOnlyList<ViewerInclusionRowViewModel> Rows { get; }

    /// <summary>
    /// The preset list is the same shared set of bundles for every instance.
    /// </summary>
    public IReadOnlyList<ViewerInclusionPreset> Presets => ViewerInclusionPresets.All;

    /// <summary>One sentence naming exactly what the current inclusion carries.</summary>
    public string SummaryText => BuildSummaryText();

    /// <summary>The sections the author has chosen to include, dependency-normalised, in the order the package carries them.</summary>
    public IReadOnlyList<ViewerSectionKind> IncludedSections => ViewerArtifactContract.Normalize(_included);

    /// <summary>
    /// Checks the raw set, not the normalised list, and is what each row's IsIncluded and
    /// IsAvailable read.
    /// </summary>
    public bool Includes(ViewerSectionKind kind) => _included.Contains(kind);

    [ObservableProperty]
    private ViewerInclusionPreset _selectedPreset;

    /// <summary>
    /// Runs only when the toolkit-generated setter sees a different value. A null preset means "no
    /// bundle matches" and leaves the checkboxes as they are.
    /// </summary>
    partial void OnSelectedPresetChanged(ViewerInclusionPreset value)
    {
        if (_isApplying || value is null) return;

        Apply(value.Kinds);
    }

    /// <summary>
    /// Goes through SelectedPreset rather than calling Apply, so the change handler applies the
    /// bundle. If that preset is already selected, the setter raises nothing and nothing is
    /// reapplied.
    /// </summary>
    [RelayCommand]
    public void ApplyProseOnly()
    {
        SelectedPreset = ViewerInclusionPresets.Find("prose");
    }

    internal void SetIncluded(ViewerSectionKind kind, bool isIncluded)
    {
        // An unchanged value returns early, so redundant setter calls neither refresh rows nor
        // write settings.
        if (_included.Contains(kind) == isIncluded) return;

        if (isIncluded)
        {
            _included.Add(kind);
            // Turning a dependent back on brings the section it cannot exist without, so the author never sees a checkbox they cannot make stick.
            var prerequisite = ViewerArtifactContract.PrerequisiteFor(kind);
            // For example, ticking a row whose prerequisite is Library also ticks Library, and
            // then the row's setter and the Library toggle both read as included after Publish.
            if (prerequisite is { } required) _included.Add(required);
        }
        else
        {
            _included.Remove(kind);
            // Everything depending on it has to go as well, for the same reason.
            foreach (var dependent in Rows.Select(row => row.Kind).Where(candidate => ViewerArtifactContract.PrerequisiteFor(candidate) == kind))
                _included.Remove(dependent);
        }

        Publish();
    }

    /// <summary>
    /// Replaces the whole set with a preset's kinds after the same normalisation IncludedSections
    /// uses.
    /// </summary>
    private void Apply(IEnumerable<ViewerSectionKind> kinds)
    {
        // Clearing first stops kinds outside the new bundle from lingering after the switch.
        _included.Clear();
        foreach (var kind in ViewerArtifactContract.Normalize(kinds))
            _included.Add(kind);

        Publish();
    }

    /// <summary>
    /// Rows are refreshed before the preset is re-derived, and Persist runs last so the stored
    /// PresetKey matches the preset just derived.
    /// </summary>
    private void Publish()
    {
        // The preset follows the checkboxes in both directions: dragging one raises SelectedPreset to whichever bundle now matches, and landing between
        // two named bundles reads as no bundle rather than naming one that is not actually in force.
        _isApplying = true;
        // The finally clears the flag even if a change handler throws, so later preset choices
        // still apply.
        try
        {
            foreach (var row in Rows) row.Refresh();
            // Matching may give null when the set matches no bundle, and the change handler then
            // ignores it.
            SelectedPreset = ViewerInclusionPresets.Matching(_included);
        }
        finally
        {
            _isApplying = false;
        }

        OnPropertyChanged(nameof(SummaryText));
        Persist();
    }

    /// <summary>
    /// Mirrors Publish but does not call Persist, so opening the view does not write the settings
    /// it has just read.
    /// </summary>
    private void Restore()
    {
        // A null slot makes stored null, which selects the default bundle below.
        var settings = _readSlot(_settings.Current.ExportDefaults);
        // An empty stored list is not null, so it restores an empty set instead of the default
        // bundle.
        var stored = settings?.IncludedSections;

        // A project that has never been exported with, or one written before a section existed, has no stored choice. Those take the out-of-the-box bundle
        // rather than an empty project reading as a nearly content-empty one.
        var chosen = stored is null
            ? ViewerInclusionPresets.Default.Kinds
            : stored.Select(name => Enum.TryParse<ViewerSectionKind>(name, ignoreCase: true, out var parsed) ? (ViewerSectionKind?)parsed : null)
                .OfType<ViewerSectionKind>();

        // Unknown names are dropped case-insensitively, so stored ["metrics", "Bogus"] restores
        // Metrics alone, followed by whatever Normalize adds.
        _isApplying = true;
        try
        {
            _included.Clear();
            foreach (var kind in ViewerArtifactContract.Normalize(chosen))
                _included.Add(kind);

            foreach (var row in Rows) row.Refresh();
            SelectedPreset = ViewerInclusionPresets.Matching(_included);
        }
        finally
        {
            _isApplying = false;
        }

        OnPropertyChanged(nameof(SummaryText));
    }

    /// <summary>
    /// Works on a clone of the current settings and hands the whole clone to Apply, so the live
    /// settings object is not edited in place.
    /// </summary>
    private void Persist()
    {
        var snapshot = _settings.Current.Clone();
        // A missing slot is created here, so the first export choice ever made still gets stored.
        var slot = _readSlot(snapshot.ExportDefaults) ?? new ViewerExportSettings();
        // Stored as enum names in normalised order, which matches the case-insensitive parse in
        // Restore.
        slot.IncludedSections = [.. IncludedSections.Select(kind => kind.ToString())];
        // Null when the checkboxes match no named bundle.
        slot.PresetKey = SelectedPreset?.Key;
        _writeSlot(snapshot.ExportDefaults, slot);
        _settings.Apply(snapshot);
    }

    /// <summary>
    /// Walks Rows, not IncludedSections, so the sentence follows checkbox order and uses the
    /// toggles' short labels. For example, with Metrics and Library ticked the result ends "plus
    /// the Library tab and metrics."
    /// </summary>
    private string BuildSummaryText()
    {
        var included = Rows.Where(row => row.IsIncluded).Select(row => row.ShortLabel).ToArray();
        // Nothing ticked still describes what always travels instead of returning an empty
        // sentence.
        if (included.Length == 0)
            return "Readers receive the manuscript and its branching navigation, and nothing else.";

        return $"Readers receive the manuscript and its branching navigation, plus {Join(included)}.";
    }

    /// <summary>
    /// ["a", "b", "c"] becomes "a, b and c" and ["a"] becomes "a". It is only called with at least
    /// one part because BuildSummaryText returns early on none.
    /// </summary>
    private static string Join(IReadOnlyList<string> parts) => parts.Count == 1
        ? parts[0]
        : $"{string.Join(", ", parts.Take(parts.Count - 1))} and {parts[parts.Count - 1]}";

    /// <summary>
    /// The presentation grouping of the checkboxes. Kept with the view model because it is the one thing here that is about this UI rather than about the
    /// artifact.
    /// </summary>
    private static IReadOnlyList<ViewerInclusionSectionViewModel> BuildSections(ViewerInclusionViewModel owner) =>
    [
        new ViewerInclusionSectionViewModel(
            owner,
            title: "The reading surface",
            toggleKind: null,
            caption: "The pages your readers read. Scene prose, scene titles and the branching navigation between them always travel. Everything below rides alongside them.",
            children:
            [
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.PlanBeats,
                    label: "The plan beside each scene",
                    shortLabel: "scene plans",
                    description: "The beat breakdown you built the scene from, readable next to the finished prose.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.SceneSummaries,
                    label: "Scene summaries",
                    shortLabel: "scene summaries",
                    description: "The one line you wrote to describe each scene.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.SceneNotes,
                    label: "Scene working notes",
                    shortLabel: "your scene notes",
                    description: "The working notes you keep against each scene for yourself.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.DraftComments,
                    label: "Draft comments",
                    shortLabel: "your draft comments",
                    description: "Your margin comments on scenes and on background notes.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.Annotations,
                    label: "Links in the prose",
                    shortLabel: "prose links",
                    description:
                        "Reference words in the manuscript become links a reader can follow to the Library entry behind them.",
                    degradeNote:
                        "Off, the wording stays exactly as you wrote it and simply stops being a link.",
                    unavailableNote: "Needs the Library tab, which is where a followed link arrives."),
            ]),
        new ViewerInclusionSectionViewModel(
            owner,
            title: "The Library tab",
            toggleKind: ViewerSectionKind.Library,
            caption: "The reference shelf your readers browse beside the manuscript. The tab carries your characters, places, threads, markers and the folders holding them. Turn it off and the whole tab is gone for the reader, while a reference in the prose keeps its wording and stops leading anywhere.",
            children:
            [
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.TagArticles,
                    label: "Written profiles",
                    shortLabel: "written profiles",
                    description: "The page you wrote about each entry.",
                    degradeNote: "Off, the entry still exists by name and colour with its relationships and its scene appearances. Only your writing about it stays behind."),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.Metrics,
                    label: "The Metrics shelf",
                    shortLabel: "metrics",
                    description: "Your metric definitions and the score you gave each scene.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.Consequences,
                    label: "The Outcomes shelf",
                    shortLabel: "outcomes",
                    description: "Your outcomes and what each scene and each branch leaves changed.",
                    degradeNote: string.Empty),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.BackgroundNotes,
                    label: "The Notes shelf",
                    shortLabel: "background notes",
                    description: "Your worldbuilding notes, and the notes pinned to individual scenes.",
                    degradeNote: "Off, a link you wrote to a note reads as plain words instead."),
                new ViewerInclusionRowViewModel(
                    owner,
                    ViewerSectionKind.Images,
                    label: "Images",
                    shortLabel: "images",
                    shape: ViewerInclusionRowShape.Independent,
                    description: "Portraits, icons, gallery art, folder icons and the pictures inside profiles and notes.",
                    degradeNote: "This one is not tied to the tab above, though every picture you can publish today hangs off a Library entry, so with the tab off none of them travel either."),
            ]),
        new ViewerInclusionSectionViewModel(
            owner,
            title: "The Workspace tab",
            toggleKind: ViewerSectionKind.Workspace,
            caption: "The visual braid of your story structure, on a tab of its own. It travels as one piece, so there is nothing inside it to send separately. Off, readers still move through the branching story; they just never see the map of it.",
            children: []),
    ];
}

/// <summary>
/// Groups rows under a heading. The optional toggle row is built here from the section's own title
/// and caption, so a toggled section needs no separate row definition.
/// </summary>
public sealed class ViewerInclusionSectionViewModel
{
    public ViewerInclusionSectionViewModel(
        ViewerInclusionViewModel owner,
        string title,
        ViewerSectionKind? toggleKind,
        string caption,
        IReadOnlyList<ViewerInclusionRowViewModel> children)
    {
        ArgumentNullException.ThrowIfNull(owner);
        Title = title ?? throw new ArgumentNullException(nameof(title));
        Caption = caption ?? throw new ArgumentNullException(nameof(caption));
        // The children are copied into a new ObservableCollection, and later changes to the list
        // that was passed in do not reach it.
        Children = new ObservableCollection<ViewerInclusionRowViewModel>(children ?? throw new ArgumentNullException(nameof(children)));

        // The toggle uses the constructor that defaults to the Dependent shape, so its
        // RequiredKind is whatever the contract gives as the prerequisite for the section kind.
        Toggle = toggleKind is { } kind
            ? new ViewerInclusionRowViewModel(owner, kind, title, shortLabel: ShortLabelFor(kind), description: caption, degradeNote: string.Empty)
            : null;
    }

    public string Title { get; }

    public string Caption { get; }

    /// <summary>
    /// The tick box that decides whether this whole shelf travels — its own caption is its description, so there is nothing left for an adjacent explainer
    /// line to say. Null for the section that always travels (the reading surface).
    /// </summary>
    public ViewerInclusionRowViewModel? Toggle { get; }

    public bool HasToggle => Toggle is not null;

    /// <summary>
    /// Always the inverse of HasToggle, and both exist so the view can bind either without a
    /// converter.
    /// </summary>
    public bool IsAlwaysOn => Toggle is null;

    public ObservableCollection<ViewerInclusionRowViewModel> Children { get; }

    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// Kinds without an entry fall back to the raw enum name, which then appears as-is in
    /// SummaryText.
    /// </summary>
    private static string ShortLabelFor(ViewerSectionKind kind) => kind switch
    {
        ViewerSectionKind.Library => "the Library tab",
        ViewerSectionKind.Workspace => "the Workspace tab",
        _ => kind.ToString(),
    };
}

/// <summary>
/// A single checkbox with no stored value of its own. IsIncluded and IsAvailable are computed from
/// the owner's set each time they are read.
/// </summary>
public sealed class ViewerInclusionRowViewModel : ObservableObject
{
    private readonly ViewerInclusionViewModel _owner;

    /// <summary>
    /// Rows built through this overload are Dependent, so they pick up their contract prerequisite
    /// as RequiredKind.
    /// </summary>
    public ViewerInclusionRowViewModel(
        ViewerInclusionViewModel owner,
        ViewerSectionKind kind,
        string label,
        string shortLabel,
        string description,
        string degradeNote,
        string unavailableNote = "")
        : this(owner, kind, label, shortLabel, ViewerInclusionRowShape.Dependent, description, degradeNote, unavailableNote)
    {
    }

    public ViewerInclusionRowViewModel(
        ViewerInclusionViewModel owner,
        ViewerSectionKind kind,
        string label,
        string shortLabel,
        ViewerInclusionRowShape shape,
        string description,
        string degradeNote,
        string unavailableNote = "")
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        Kind = kind;
        Label = label ?? throw new ArgumentNullException(nameof(label));
        ShortLabel = shortLabel ?? throw new ArgumentNullException(nameof(shortLabel));
        Shape = shape;
        Description = description ?? throw new ArgumentNullException(nameof(description));
        DegradeNote = degradeNote ?? throw new ArgumentNullException(nameof(degradeNote));
        UnavailableNote = unavailableNote ?? throw new ArgumentNullException(nameof(unavailableNote));

        // An Independent row such as Images gets no RequiredKind and so reads as always available,
        // whatever its contract prerequisite is.
        RequiredKind = shape == ViewerInclusionRowShape.Dependent ? ViewerArtifactContract.PrerequisiteFor(kind) : null;
    }

    public ViewerSectionKind Kind { get; }

    public string Label { get; }

    public string ShortLabel { get; }

    public ViewerInclusionRowShape Shape { get; }

    public string Description { get; }

    public string DegradeNote { get; }

    public bool HasDegradeNote => DegradeNote.Length > 0;

    public string UnavailableNote { get; }

    public ViewerSectionKind? RequiredKind { get; }

    /// <summary>
    /// True when the row has no prerequisite or its prerequisite is currently included.
    /// </summary>
    public bool IsAvailable => RequiredKind is not { } required || _owner.Includes(required);

    /// <summary>
    /// An unavailable row with no note shows nothing extra; only Annotations supplies a note here.
    /// </summary>
    public bool ShowsUnavailableNote => !IsAvailable && UnavailableNote.Length > 0;

    public bool IsIncluded
    {
        get => _owner.Includes(Kind);
        // The setter can change other rows too, through prerequisites and dependents, and Publish
        // then calls Refresh on all of them.
        set => _owner.SetIncluded(Kind, value);
    }

    /// <summary>
    /// Raises only the properties that depend on the owner's set. Labels, notes and HasDegradeNote
    /// are fixed at construction and never change.
    /// </summary>
    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsIncluded));
        OnPropertyChanged(nameof(IsAvailable));
        OnPropertyChanged(nameof(ShowsUnavailableNote));
    }
}
