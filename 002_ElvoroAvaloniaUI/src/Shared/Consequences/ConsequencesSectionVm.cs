using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.Core.Ids;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Shared.Consequences;

/// <summary>
/// VM for a host's consequence editor — a flat list whose grammar is an
/// <see cref="Elvoro.AppDomain.Outcomes.Outcome"/> plus zero or more
/// subject tags plus an optional scale and note.
/// One instance backs any host exposing its consequence list through a
/// provider delegate plus the mutation delegates the host contributes.
/// The provider returns the domain-owned entries:
/// <see cref="RefreshFromDomain"/> rebuilds the rows from the same projection each call.
/// Outcome and subject choices come from the session's TagManager and
/// OutcomeRegistry via
/// <see cref="CollectionSync.ReconcileById{TSource,TChoice,TKey}"/>; retained
/// choices keep their object identity across reconciles.
/// </summary>
public sealed partial class ConsequencesSectionVm : ObservableObject, IReorderTarget
{
    /// <summary>
    /// Number of decimal places every staged or committed scale is rounded to.
    /// </summary>
    private const int ScaleDisplayDecimals = 2;
    private static readonly decimal ScaleStep = 1m;
    /// <summary>
    /// Outer bound for any staged scale. RoundedScale clamps to it before rounding.
    /// </summary>
    private static readonly decimal ScaleDisplayMagnitudeLimit = 1_000_000m;

    private readonly Func<IEnumerable<ConsequenceData>> _entries;
    private readonly LibraryDefinitionResolver? _definitions;
    private readonly TagRegistry _registry;
    private readonly OutcomeRegistry _outcomes;
    private readonly Action<ConsequenceData> _add;
    private readonly Action<ConsequenceId> _remove;
    private readonly Action<IReadOnlyList<ConsequenceId>>? _removeMany;
    private readonly Action<ConsequenceId, ConsequenceData> _replace;
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool>? _canReorder;
    private readonly Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool>? _reorder;
    private ConsequenceId? _editingId;

    /// <summary>Whether the form is editing an existing consequence rather than adding one.</summary>
    public bool IsEditing => _editingId is not null;
    private OutcomeId? _editingOriginalOutcomeId;
    private readonly List<TagId> _pendingSubjectIds = [];
    /// <summary>Subject tags retained after an edit began, even when their type no longer applies to the selected outcome.</summary>
    private readonly HashSet<TagId> _retainedExistingSubjectIds = [];

    public ConsequencesSectionVm(
        Func<IEnumerable<ConsequenceData>> entries,
        TagRegistry registry,
        OutcomeRegistry outcomes,
        Action<ConsequenceData> add,
        Action<ConsequenceId> remove,
        Action<ConsequenceId, ConsequenceData> replace,
        LibraryDefinitionResolver? definitions = null,
        Action<IReadOnlyList<ConsequenceId>>? removeMany = null,
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool>? canReorder = null,
        Func<IReadOnlyList<Guid>, Guid, ReorderPlacement, bool>? reorder = null)
    {
        _entries = entries;
        _registry = registry;
        _outcomes = outcomes;
        _definitions = definitions;
        _add = add;
        _remove = remove;
        _removeMany = removeMany;
        _replace = replace;
        _canReorder = canReorder;
        _reorder = reorder;
        // Fills rows and choices immediately, so a new instance is never shown empty.
        RefreshFromDomain();
    }

    public ObservableCollection<ConsequenceRowVm> Entries { get; } = [];

    /// <summary>Outcome choices, one per outcome in the registry.</summary>
    public ObservableCollection<ConsequenceKindChoice> KindChoices { get; } = [];

    /// <summary>Subject choices, one per tag in the session TagManager
    /// library.</summary>
    public ObservableCollection<ConsequenceSubjectChoice> SubjectChoices { get; } = [];

    /// <summary>Expanded composer visibility. Empty editors no longer occupy
    /// a full drafting form by default; add and edit open the composer.</summary>
    [ObservableProperty]
    private bool _isComposerOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SubjectRequirementHint), nameof(HasKindPicked), nameof(ShowsSubjectPicker), nameof(HasRequiredSubjects), nameof(ShowsScaleInput), nameof(ScaleIsRequired), nameof(ShowsNoteInput), nameof(SubjectPickerHeader), nameof(ScalePlaceholder), nameof(ShowsDetailsStage), nameof(StagedPreviewText))]
    [NotifyCanExecuteChangedFor(nameof(AddConsequenceCommand))]
    private ConsequenceKindChoice? _newKind;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AddConsequenceCommand))]
    private decimal? _newScale;

    [ObservableProperty]
    private string _newNoteText = string.Empty;

    public bool HasEntries => Entries.Count > 0;

    /// <summary>Kind stage: whether a kind has been picked yet.</summary>
    public bool HasKindPicked => NewKind is not null;

    /// <summary>Whether the staged kind requires a subject selection.</summary>
    public bool ShowsSubjectPicker => NewKind?.Outcome.RequiredSubjectCount > 0;

    /// <summary>Details stage, shown once a kind is picked — the add action
    /// plus the staged summary live here.</summary>
    public bool ShowsDetailsStage => NewKind is not null;

    /// <summary>
    /// Ids that resolve to no tag are left out here but stay in _pendingSubjectIds. The pick count
    /// and arity check use the full list, so they can exceed what is shown.
    /// </summary>
    public IReadOnlyList<BaseTag> StagedSubjectTags =>
        _pendingSubjectIds
            .Select(TagFor)
            .Where(tag => tag is not null)
            .Cast<BaseTag>()
            .ToList();

    public string StagedPreviewText
    {
        get
        {
            var kind = NewKind?.Name ?? "(no kind picked)";
            var subjects = StagedSubjectTags.Select(tag => tag.Name).ToList();
            return subjects.Count == 0 ? kind : $"{kind} · {string.Join(", ", subjects)}";
        }
    }

    public bool HasRequiredSubjects
    {
        get
        {
            var outcome = NewKind;
            // The arity is checked against every staged id, including ones that no longer resolve.
            return outcome is not null && outcome.Outcome.SatisfiesSubjectArity(_pendingSubjectIds.Count);
        }
    }

    /// <summary>Whether the outcome's scale policy permits a scale.</summary>
    public bool ShowsScaleInput =>
        NewKind is { } outcome &&
        outcome.Outcome.ScalePolicy != OutcomeScalePolicy.Disabled;

    /// <summary>Whether the outcome's scale policy requires a scale.</summary>
    public bool ScaleIsRequired =>
        NewKind is { } outcome &&
        outcome.Outcome.ScalePolicy == OutcomeScalePolicy.Required;

    /// <summary>Scale placeholder tracks whether the policy requires a scale.</summary>
    public string ScalePlaceholder => ScaleIsRequired ? "Number (required)" : "Number (optional)";

    /// <summary>A note applies to every kind.</summary>
    public bool ShowsNoteInput => NewKind is not null;

    public string SubjectPickerHeader
    {
        get
        {
            var names = StagedSubjectTags.Select(tag => tag.Name).ToList();
            // Two or more names show the first plus a count, for example three picks give "Alpha
            // +2".
            return names.Count switch
            {
                0 => "Pick subjects…",
                1 => names[0],
                _ => $"{names[0]} +{names.Count - 1}",
            };
        }
    }

    /// <summary>Subject requirement as actionable copy: the arity plus the
    /// live pick count, so the author sees what still blocks the add.</summary>
    public string SubjectRequirementHint
    {
        get
        {
            var outcome = NewKind;
            if (outcome is null) return string.Empty;
            var picked = _pendingSubjectIds.Count;
            var required = outcome.Outcome.RequiredSubjectCount;
            return required switch
            {
                0 => "needs no subjects",
                var n => $"needs at least {n} subject{(n == 1 ? "" : "s")} · {picked} picked",
            };
        }
    }

    /// <remarks>Rows rebuild from scratch each projection call (clear-and-add).
    /// Tag and outcome resolution prefers a <see cref="LibraryDefinitionResolver"/> when one is given.</remarks>
    public void RefreshFromDomain()
    {
        // Rows are recreated every call, so row instances never survive a refresh.
        Entries.Clear();
        foreach (var entry in _entries())
        {
            var outcome = OutcomeFor(entry.OutcomeId);
            var subjects = entry.SubjectTagIds
                .Select(TagFor)
                .Where(tag => tag is not null)
                .Cast<BaseTag>()
                .ToList();
            // Rows are draggable only when a reorder delegate was supplied.
            Entries.Add(new ConsequenceRowVm(
                entry.Id,
                outcome,
                subjects,
                entry.Scale,
                entry.Text,
                BeginEdit,
                RemoveEntry,
                isDragSource: _reorder is not null));
        }
        OnPropertyChanged(nameof(HasEntries));
        // Kinds are rebuilt first, so the staged kind is re-resolved before scale and checkbox
        // constraints are applied and before subjects are pruned.
        BuildKindChoices();
        ReconcileStagedKindConstraints();
        BuildSubjectChoices();
        NotifyFormStateChanged();
    }

    private void RemoveEntry(ConsequenceId id) => RemoveEntries([id]);

    public void RemoveEntries(IReadOnlyList<ConsequenceId> ids)
    {
        if (ids.Count == 0) return;
        // Resets the form before removing, so a later commit cannot call replace with an id that
        // no longer exists.
        if (_editingId is { } editing && ids.Contains(editing)) ResetForm();
        // The batch delegate is used when given. Otherwise each id is removed one at a time.
        if (_removeMany is not null) _removeMany(ids);
        else foreach (var id in ids) _remove(id);
        RefreshFromDomain();
    }

    public bool CanReorder(
        IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement) =>
        _canReorder?.Invoke(draggedIds, targetId, placement) ?? false;

    public bool Reorder(
        IReadOnlyList<Guid> draggedIds, Guid targetId, ReorderPlacement placement)
    {
        // With no reorder delegate this returns false and no refresh happens.
        var moved = _reorder?.Invoke(draggedIds, targetId, placement) ?? false;
        if (moved) RefreshFromDomain();
        return moved;
    }

    /// <summary>Remove the entry currently being edited.</summary>
    [RelayCommand]
    private void RemoveEditing()
    {
        if (_editingId is { } id) RemoveEntry(id);
    }

    /// <summary>
    /// Opens the edit form populated with the entry's values. Commit is the
    /// same <see cref="AddConsequence"/> action in replace mode; the
    /// consequence keeps its id in place across the round-trip.
    /// </summary>
    private void BeginEdit(ConsequenceId id)
    {
        // Reads the current domain entry rather than the row. An id that is no longer present
        // leaves the form untouched.
        var entry = _entries().FirstOrDefault(a => a.Id == id);
        if (entry is null) return;
        // Clears any earlier edit first. Subjects are staged only after NewKind is set, because
        // the kind change re-syncs the checkboxes against the staged list, which is still empty at
        // that point. The loop below then checks the entry's subjects.
        ResetForm();
        NewKind = KindChoices.FirstOrDefault(choice => choice.Id == entry.OutcomeId);
        if (NewKind is null)
        {
            var outcome = OutcomeFor(entry.OutcomeId);
            if (outcome is not null) NewKind = new ConsequenceKindChoice(outcome.Id, outcome.Name, outcome);
        }
        _editingOriginalOutcomeId = entry.OutcomeId;
        _pendingSubjectIds.AddRange(entry.SubjectTagIds);
        _retainedExistingSubjectIds.UnionWith(entry.SubjectTagIds);
        foreach (var choice in SubjectChoices)
        {
            choice.SyncChecked(_pendingSubjectIds.Contains(choice.Tag.Id));
            choice.NotifySelectableChanged();
        }
        // The scale is assigned after the kind. Setting a NotApplicable kind clears NewScale, so
        // the entry's stored scale is loaded afterwards either way.
        NewScale = entry.Scale.HasValue ? RoundedScale((decimal)entry.Scale.Value) : null;
        NewNoteText = entry.Text ?? string.Empty;
        // The editing id is set last. ResetForm above would otherwise wipe it.
        _editingId = id;
        IsComposerOpen = true;
        NotifyFormStateChanged();
    }

    /// <summary>Opens the composer blank, so adding and editing share one
    /// composer surface.</summary>
    [RelayCommand]
    private void BeginAdd()
    {
        ResetForm();
        IsComposerOpen = true;
    }

    /// <summary>Cancel the edit-in-progress — drops staged kind, scale,
    /// note, and subjects and closes the composer.</summary>
    [RelayCommand]
    private void CancelEdit() => ResetForm();

    private void ResetForm()
    {
        IsComposerOpen = false;
        _editingId = null;
        _editingOriginalOutcomeId = null;
        NewKind = null;
        NewScale = null;
        NewNoteText = string.Empty;
        _pendingSubjectIds.Clear();
        _retainedExistingSubjectIds.Clear();
        foreach (var choice in SubjectChoices) choice.SyncChecked(false);
        NotifyFormStateChanged();
    }

    private void NotifyFormStateChanged()
    {
        OnPropertyChanged(nameof(SubjectRequirementHint));
        OnPropertyChanged(nameof(ShowsSubjectPicker));
        OnPropertyChanged(nameof(HasRequiredSubjects));
        OnPropertyChanged(nameof(ShowsScaleInput));
        OnPropertyChanged(nameof(ScaleIsRequired));
        OnPropertyChanged(nameof(ScalePlaceholder));
        OnPropertyChanged(nameof(ShowsNoteInput));
        OnPropertyChanged(nameof(SubjectPickerHeader));
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(ShowsDetailsStage));
        OnPropertyChanged(nameof(StagedSubjectTags));
        OnPropertyChanged(nameof(StagedPreviewText));
        AddConsequenceCommand.NotifyCanExecuteChanged();
    }

    private BaseTag? TagFor(TagId tagId) => _definitions?.FindTag(tagId) is { } resolved
        ? resolved : _registry.FindTag(tagId);

    private Outcome? OutcomeFor(OutcomeId outcomeId) => _definitions?.FindOutcome(outcomeId) is { } resolved
        ? resolved : _outcomes.FindById(outcomeId);

    // The outcome choice set is the registry's grammar — one choice per
    // outcome, keyed by ID so retained objects and the form's picked selection
    // survive registry replacement.
    private void BuildKindChoices()
    {
        var current = _outcomes.Keys.Items;
        CollectionSync.ReconcileById(
            KindChoices,
            current,
            outcome => outcome.Id,
            choice => choice.Id,
            outcome => new ConsequenceKindChoice(outcome.Id, outcome.Name, outcome),
            (outcome, existing) => existing.Name == outcome.Name
                ? existing
                : new ConsequenceKindChoice(outcome.Id, outcome.Name, outcome));
        var picked = NewKind;
        if (picked is not null)
        {
            var resolved = KindChoices.FirstOrDefault(choice => choice.Id == picked.Id);
            // Keeps the outcome being edited selected even after it has left the registry, as long
            // as OutcomeFor still resolves it. Any other picked kind that is missing becomes null.
            if (resolved is null && picked.Id == _editingOriginalOutcomeId
                && OutcomeFor(picked.Id) is { } outcome)
                resolved = new ConsequenceKindChoice(outcome.Id, outcome.Name, outcome);
            // NewKind is reassigned only when the instance differs. Each assignment runs
            // OnNewKindChanged, which can clear NewScale.
            if (!ReferenceEquals(resolved, picked)) NewKind = resolved;
        }
    }

    private void BuildSubjectChoices()
    {
        // Tags are grouped by type name, then by tag name, both compared case-insensitively. The
        // choice order follows this.
        var source = _registry.Tags.Items
            .OrderBy(tag => tag.Type.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        CollectionSync.ReconcileById(
            SubjectChoices,
            source,
            tag => tag.Id,
            choice => choice.Tag.Id,
            tag => new ConsequenceSubjectChoice(
                tag,
                _pendingSubjectIds.Contains(tag.Id),
                onAdd: tagId => StageSubject(tagId, true),
                onRemove: tagId => StageSubject(tagId, false),
                isEnabled: () => CanSelectSubject(tag.Id)));
        var live = SubjectChoices.Select(choice => choice.Tag.Id).ToHashSet();
        // Drops a staged subject whose tag has left the registry. Subjects loaded by BeginEdit
        // stay staged while TagFor can still resolve them, for example through the definitions
        // resolver. A staged subject that was never retained, or that no longer resolves, is
        // removed.
        if (_pendingSubjectIds.RemoveAll(id => !live.Contains(id) && (!_retainedExistingSubjectIds.Contains(id) || TagFor(id) is null)) > 0)
            NotifyFormStateChanged();
    }

    private void StageSubject(TagId tagId, bool staged)
    {
        if (staged)
        {
            if (!_pendingSubjectIds.Contains(tagId))
            {
                if (!CanSelectSubject(tagId))
                {
                    // The view may already have ticked the box. It is unticked again when the
                    // subject cannot be staged, meaning no kind is picked.
                    SubjectChoices.FirstOrDefault(choice => choice.Tag.Id == tagId)?.SyncChecked(false);
                    return;
                }
                _pendingSubjectIds.Add(tagId);
            }
        }
        else
        {
            _pendingSubjectIds.Remove(tagId);
            // Clearing a subject also drops its edit-time retention, so it can be pruned on the
            // next rebuild if its tag has gone.
            _retainedExistingSubjectIds.Remove(tagId);
        }
        foreach (var choice in SubjectChoices) choice.NotifySelectableChanged();
        OnPropertyChanged(nameof(SubjectRequirementHint));
        OnPropertyChanged(nameof(HasRequiredSubjects));
        OnPropertyChanged(nameof(ShowsDetailsStage));
        OnPropertyChanged(nameof(ShowsScaleInput));
        OnPropertyChanged(nameof(ShowsNoteInput));
        OnPropertyChanged(nameof(SubjectPickerHeader));
        OnPropertyChanged(nameof(StagedSubjectTags));
        OnPropertyChanged(nameof(StagedPreviewText));
        AddConsequenceCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A staged subject always stays selectable so it can be cleared. New subjects need a kind
    /// picked first.
    /// </summary>
    private bool CanSelectSubject(TagId tagId) =>
        _pendingSubjectIds.Contains(tagId) || NewKind is not null;

    private void ReconcileStagedKindConstraints()
    {
        foreach (var choice in SubjectChoices)
        {
            choice.SyncChecked(_pendingSubjectIds.Contains(choice.Tag.Id));
            choice.NotifySelectableChanged();
        }
        // A Disabled-scale outcome never keeps a staged scale.
        if (NewKind?.Outcome.ScalePolicy == OutcomeScalePolicy.Disabled) NewScale = null;
    }

    partial void OnNewKindChanged(ConsequenceKindChoice? value)
    {
        ReconcileStagedKindConstraints();
        NotifyFormStateChanged();
    }

    [RelayCommand]
    private void DecrementScale() =>
        NewScale = RoundedScale((NewScale ?? 0m) - ScaleStep);

    [RelayCommand]
    private void IncrementScale() =>
        NewScale = RoundedScale((NewScale ?? 0m) + ScaleStep);

    /// <summary>
    /// The single staged-consequence commit: in add mode (Add button) or
    /// replace mode (edit-open commit) it derives a new
    /// <see cref="ConsequenceData"/> from the form state and hands it to the host.
    /// </summary>
    /// <summary>
    /// The add is allowed once a kind is picked, its subject arity is met and, when the kind's
    /// scale policy requires one, a scale is entered.
    /// </summary>
    private bool CanAddConsequence() =>
        HasRequiredSubjects && (!ScaleIsRequired || NewScale is not null);

    [RelayCommand(CanExecute = nameof(CanAddConsequence))]
    private void AddConsequence()
    {
        var outcome = NewKind;
        if (outcome is null) return;
        // Re-rounds because NewScale can be set by binding without going through RoundedScale. The
        // decimal becomes a double only at commit, for example 2.345 becomes 2.35 and then the
        // double 2.35.
        double? scale = NewScale is { } value ? (double)RoundedScale(value) : null;
        // A note that is empty or only whitespace is stored as null. Other notes are trimmed.
        var note = string.IsNullOrWhiteSpace(NewNoteText) ? null : NewNoteText.Trim();
        var data = new ConsequenceData(outcome.Id, [.. _pendingSubjectIds],
            scale, note);
        // A set editing id means replace in place under the same id. Otherwise a new entry is
        // added.
        if (_editingId is { } id) _replace(id, data);
        else _add(data);
        // The form is reset before the refresh, so the rebuild does not reconcile against stale
        // staged state.
        ResetForm();
        RefreshFromDomain();
    }

    /// <summary>
    /// Clamps to ±1,000,000, then rounds half away from zero to 2 places, for example 2.345 becomes
    /// 2.35, -2.345 becomes -2.35, and 1,500,000 becomes 1,000,000.
    /// </summary>
    private static decimal RoundedScale(decimal value) =>
        Math.Round(Math.Clamp(value, -ScaleDisplayMagnitudeLimit, ScaleDisplayMagnitudeLimit), ScaleDisplayDecimals, MidpointRounding.AwayFromZero);
}
