using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;
using Elvoro.VisualCore.Analytics.Threads;
using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// Thread Passages analytics pane: the user's own Tags plus their Passage Sources, as a
/// flat scene-grouped list or a spatial graph. Each source is a checkbox filter, so
/// "where do my Beat Tags appear" is the default view.
/// </summary>
public sealed partial class TagPassagesPaneViewModel : ObservableObject, IAnalyticsPane, IMutationReconciler<AnalysisFilter>, ICanvasPaneViewModel
{
    // The Tag itself, parameter definitions AND arc memberships -- all change which tags
    // exist / which passages match.
    public MutationInterest MutationInterest { get; } = new(
        new MutationClause[]
        {
            new MutationClause(EntityKinds.Tag, ChangeAspects.Everything),
            new MutationClause(EntityKinds.Trait, ChangeAspects.Everything),
            new MutationClause(EntityKinds.Library, ChangeAspects.Everything),
            new MutationClause(EntityKinds.Scene | EntityKinds.Annotation, ChangeAspects.Everything),
        });

    public Camera Camera { get; } = new();

    /// <summary>All Tags, Tag Type-grouped. Unlike the Thread pane there is no hybrid
    /// "Beat Tag" rail here -- Beat Tags are simply the Beat rows of this one list.
    /// Independent of the filter: the source checkboxes decide the passage set, not
    /// the selector (hiding source-less tags would make decloaking impossible).</summary>
    public ObservableCollection<ArcEntityChoice> TagChoices { get; } = new();

    private readonly ProjectManager _project;
    private readonly AnalysisService _service;
    private readonly TagPeekSession _peek;
    private readonly Action<SceneId> _openSceneInEditor;
    private readonly bool _initialized;
    private AnalysisFilter _currentFilter;

    internal Action? ManualSelectorChanged { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedTag))]
    [NotifyPropertyChangedFor(nameof(HasNoPassages))]
    private ArcEntityChoice? _selectedTag;

    [ObservableProperty]
    private int _selectedViewModeTabIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoPassages))]
    private IReadOnlyList<TagPassageSceneGroupVm> _sceneGroups = Array.Empty<TagPassageSceneGroupVm>();

    [ObservableProperty]
    private Func<IPickerEntity, bool> _tagItemAvailability = _ => true;

    // --- Passage-source filters (all on by default) ---

    [ObservableProperty] private bool _includeManuscript = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IncludePlan))]
    [NotifyPropertyChangedFor(nameof(OnlyShifts))]
    private bool _includeBeat = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IncludePlan))]
    [NotifyPropertyChangedFor(nameof(OnlyShifts))]
    private bool _includeShift = true;

    /// <summary>Convenience combinator over Beats+Shifts. Get: true when at least one
    /// of the two is on. Set true: re-enables the Beat stage (the disabled one) -- so
    /// "Plan on" means the full beat→shift ladder.</summary>
    public bool IncludePlan
    {
        get => IncludeBeat || IncludeShift;
        // OnlyShifts is read before any flag changes, so turning the plan on keeps the current
        // Shift-only choice.
        set => SetPlanFlags(value, OnlyShifts);
    }

    /// <summary>Timing convenience combinator. Get: true when Beats are excluded
    /// (Shift-only view). Set true: switch to Shifts-only (clears Beats); set false:
    /// re-enable the disabled stage alongside the others.</summary>
    public bool OnlyShifts
    {
        get => IncludeShift && !IncludeBeat;
        // Uses the current IncludePlan. While Beat and Shift are both off, setting OnlyShifts to
        // true calls SetPlanFlags(false, true) and leaves both off.
        set => SetPlanFlags(IncludePlan, value);
    }

    [ObservableProperty] private bool _includeNotes = true;
    [ObservableProperty] private bool _includeSolo = true;
    [ObservableProperty] private bool _includeRelationship = true;

    /// <summary>
    /// Each flag that actually changes triggers its own rebuild through its change handler.
    /// Example: both off, then IncludePlan = true gives SetPlanFlags(true, false), which turns Beat
    /// and Shift both on.
    /// </summary>
    private void SetPlanFlags(bool includePlan, bool onlyShifts)
    {
        if (!includePlan)
        {
            IncludeBeat = false;
            IncludeShift = false;
            return;
        }
        IncludeBeat = !onlyShifts;
        IncludeShift = true;
    }

    public bool HasSelectedTag => SelectedTag is not null;
    /// <summary>
    /// False with no selection, so the empty-state only shows for a selected tag with zero
    /// passages.
    /// </summary>
    public bool HasNoPassages => HasSelectedTag && SceneGroups.Count == 0;
    public bool IsListView => SelectedViewModeTabIndex == 0;
    public bool IsGraphView => SelectedViewModeTabIndex == 1;

    public TagPassagesPaneViewModel(ProjectManager project, AnalysisService service, TagPeekSession peek, Action<SceneId> openSceneInEditor)
    {
        _project = project;
        _service = service;
        _peek = peek;
        _openSceneInEditor = openSceneInEditor;
        _currentFilter = AnalysisFilter.Unfiltered;
        RebuildTagChoices();
        // Stays false until the first RebuildTagChoices has run, so property-changed handlers
        // fired during construction do not rebuild.
        _initialized = true;
    }

    public void Reconcile(AnalysisFilter filter)
    {
        // Stored first because both rebuilds read _currentFilter.
        _currentFilter = filter;
        RebuildTagChoices();
        RebuildPassages();
    }

    public void OpenGraphRelationshipPeek(Guid targetTagId)
    {
        // The graph "Relationships" chip warps the selection onto the Relationship Tag,
        // so its peek IS the set of passages being drawn -- identical by construction.
        _peek.OpenTagPeekForTag(new TagId(targetTagId));
    }

    partial void OnSelectedTagChanged(ArcEntityChoice? value)
    {
        ManualSelectorChanged?.Invoke();
        if (_initialized)
            RebuildPassages();
    }

    partial void OnSelectedViewModeTabIndexChanged(int value)
    {
        // These are computed from the tab index and have no generated notification of their own.
        OnPropertyChanged(nameof(IsListView));
        OnPropertyChanged(nameof(IsGraphView));
    }

    partial void OnIncludeManuscriptChanged(bool value) { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }
    partial void OnIncludeBeatChanged(bool value)       { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }
    partial void OnIncludeShiftChanged(bool value)      { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }
    partial void OnIncludeNotesChanged(bool value)      { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }
    partial void OnIncludeSoloChanged(bool value)       { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }
    partial void OnIncludeRelationshipChanged(bool value) { if (_initialized) { RebuildTagChoices(); RebuildPassages(); } }

    // --- rebuilds -------------------------------------------------------------

    /// <summary>
    /// The selector is NOT narrowed by the source checkboxes: a tag that loses all
    /// matching passages as filters change would be impossible to decloak, and the
    /// pane's presence (like the skip-irrelevant-panes guard guarantees) already
    /// implies the tag has passages under the global opt-ins.
    /// Tags that can't match at all under the ACTIVE task filter and opt-ins are
    /// greyed, not hidden - `_service.TagPassages` silently drops out-of-scope
    /// passages, so a selection on such a tag rebuilds to a misleading 0.
    /// </summary>
    private void RebuildTagChoices()
    {
        var previousTagId = SelectedTag?.Id;
        var sourceFilter = BuildPassageSourceFilter();
        var presenceIndex = _service.TagPassagePresence(_currentFilter);
        // A tag counts as available only if it has a passage under both the task filter and the
        // source checkboxes.
        var availableTagIds = _project.LibraryManager.Registry.Tags.Items
            .Where(tag => presenceIndex.HasMatch(tag.Id.Value, sourceFilter))
            .Select(tag => tag.Id)
            .ToHashSet();

        // The lambda captures this rebuild's set. Replacing the delegate is what notifies the
        // picker to re-grey its items.
        TagItemAvailability = entity =>
            entity is ArcEntityChoice choice && availableTagIds.Contains(choice.Id);
        var sorted = _project.LibraryManager.Registry.Tags.Items
            .OrderBy(tag => tag.Type.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(tag => tag.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(tag => new ArcEntityChoice(tag.Id, tag.Name, tag.Type.Name, tag))
            .ToList();

        TagChoices.SyncInPlace(sorted);
        // Reselects by Id, because the selection must point at the instance now held in
        // TagChoices. If the tag no longer exists, FirstOrDefault yields null and the passage list
        // empties. Either assignment raises OnSelectedTagChanged, which also invokes
        // ManualSelectorChanged.
        if (previousTagId is { } id)
            SelectedTag = TagChoices.FirstOrDefault(choice => choice.Id == id);
        else
            SelectedTag = null;
    }

    private TagPassageSourceFilter BuildPassageSourceFilter() =>
        new(IncludeManuscript, IncludeBeat, IncludeShift, IncludeNotes, IncludeSolo, IncludeRelationship);

    private void RebuildPassages()
    {
        var selected = SelectedTag;
        if (selected is null)
        {
            SceneGroups = Array.Empty<TagPassageSceneGroupVm>();
            return;
        }

        var sourceFilter = BuildPassageSourceFilter();
        // The source checkboxes are applied here, after TagPassages has already dropped passages
        // outside the task filter.
        var passages = _service.TagPassages(selected.Id, _currentFilter)
            .Where(p => sourceFilter.Matches(p.SourceKind, p.TargetTagId is not null));

        var groups = new List<TagPassageSceneGroupVm>();
        List<TagPassageRowVm>? currentRows = null;
        SceneId currentSceneId = SceneId.None;

        foreach (var passage in passages)
        {
            var sceneId = new SceneId(passage.SceneId);
            // Grouping only merges consecutive passages with the same scene, so this relies on
            // TagPassages returning passages ordered by scene. A scene that reappears after
            // another scene starts a second group. Checking currentRows for null makes the first
            // passage always open a group, even when its scene equals SceneId.None.
            if (currentRows is null || sceneId != currentSceneId)
            {
                currentRows = new List<TagPassageRowVm>();
                currentSceneId = sceneId;
                groups.Add(new TagPassageSceneGroupVm(
                    passage.SceneIndex, passage.SceneTitle, currentRows, _openSceneInEditor,
                    sceneId,
                    passage.SourceKind == AnalyticsSourceKind.NoteAnnotation));
            }
            currentRows.Add(BuildRow(passage));
        }

        SceneGroups = groups;
    }

    private TagPassageRowVm BuildRow(TagPassage passage)
    {
        // Null when the passage has no target tag, or when the registry no longer holds that tag.
        string? targetName = passage.TargetTagId is { } raw
            ? _project.LibraryManager.Registry.FindTag(new TagId(raw))?.Name
            : null;

        return new TagPassageRowVm(passage, targetName, _peek.OpenTagPeekForTag);
    }
}
