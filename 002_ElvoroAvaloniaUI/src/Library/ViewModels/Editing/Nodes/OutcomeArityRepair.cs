using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.AppDomain.Workspace;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

/// <summary>
/// One legacy consequence that has too few distinct subjects for this node. The consequence identity is
/// retained, so repair updates the exact stored row instead of replacing or duplicating it.
/// </summary>
internal sealed record OutcomeArityRepairTarget(
    string Location,
    WorkspaceManager Workspace,
    SceneId? SceneId,
    FocusConnectId? ConnectorId,
    ConsequenceData Consequence,
    IReadOnlyList<BaseTag> AvailableSubjects);

/// <summary>
/// User decision for a single arity-invalid consequence. When <see cref="Remove"/> is false
/// the listed subject tag ids are the subjects to set on the consequence.
/// </summary>
internal sealed record OutcomeArityRepairChange(
    OutcomeArityRepairTarget Target,
    bool Remove,
    IReadOnlyList<TagId> SubjectTagIds);

/// <summary>
/// The full set of repair decisions for one Outcome node.
/// </summary>
internal sealed record OutcomeArityRepairPlan(IReadOnlyList<OutcomeArityRepairChange> Changes);

/// <summary>
/// Selectable subject tag in a repair checklist. It only records which tag the user
/// chooses for the consequence being repaired.
/// </summary>
internal sealed partial class OutcomeArityRepairSubjectChoice : ObservableObject, ICheckablePickerEntity
{
    /// <summary>
    /// Assigning the backing field directly sets the starting tick without raising a change before
    /// any handler is attached.
    /// </summary>
    public OutcomeArityRepairSubjectChoice(BaseTag tag, bool isSelected)
    {
        Tag = tag;
        _isSelected = isSelected;
    }

    public BaseTag Tag { get; }

    string IPickerEntity.Name => Tag.Name;

    string IPickerEntity.TypeName => Tag.Type.Name;

    string IPickerEntity.Display => Tag.Name;

    bool ICheckablePickerEntity.IsChecked
    {
        get => IsSelected;
        set => IsSelected = value;
    }

    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>
/// Per-target view-model: a remove-or-fix choice plus its subject checklist. The
/// checklist is pre-populated with the row's *current* subjects among the available ones,
/// so the user does not have to re-enter anything already set.
/// </summary>
internal sealed partial class OutcomeArityRepairItemViewModel : ObservableObject
{
    public OutcomeArityRepairItemViewModel(OutcomeArityRepairTarget target, int requiredCount)
    {
        Target = target;
        RequiredCount = requiredCount;

        // Subjects already on the stored row start ticked, so a row that is only short a subject
        // or two needs only the missing ones added. Current ids that are not among the available
        // subjects get no entry and are left out of the built change.
        var currentIds = target.Consequence.SubjectTagIds.ToHashSet();
        // Duplicate tags are collapsed by id so one subject cannot be ticked twice and counted
        // twice toward the required count. Ordering by type name, then by name, keeps the list
        // stable.
        SubjectChoices = new System.Collections.ObjectModel.ObservableCollection<OutcomeArityRepairSubjectChoice>(
            target.AvailableSubjects
                .DistinctBy(tag => tag.Id)
                .OrderBy(tag => tag.Type.Name)
                .ThenBy(tag => tag.Name)
                .Select(tag => new OutcomeArityRepairSubjectChoice(tag, currentIds.Contains(tag.Id))));

        // These handlers are never detached, which is fine only because the choices are created
        // here and live exactly as long as this item.
        foreach (var choice in SubjectChoices)
        {
            choice.PropertyChanged += OnSubjectChoiceChanged;
        }
    }

    public OutcomeArityRepairTarget Target { get; }

    public int RequiredCount { get; }

    public System.Collections.ObjectModel.ObservableCollection<OutcomeArityRepairSubjectChoice> SubjectChoices { get; }

    public string Location => Target.Location;

    public string ExistingSubjectsText
    {
        get
        {
            var selected = SubjectChoices.Count(choice => choice.IsSelected);
            // Plural wording follows the count: 1 gives "subject", while 0 or 2 give "subjects".
            var plural = selected == 1 ? "subject" : "subjects";
            var requiredPlural = RequiredCount == 1 ? "subject" : "subjects";
            return $"Currently holds {selected} {plural}; set at least {RequiredCount} {requiredPlural}.";
        }
    }

    public string SubjectPickerHeader =>
        $"Choose at least {RequiredCount} subject{(RequiredCount == 1 ? "" : "s")}";

    public string SelectedSummary
    {
        get
        {
            var selected = SubjectChoices
                .Where(choice => choice.IsSelected)
                .Select(choice => choice.Tag.Name)
                .ToList();

            return selected.Count == 0 ? "No subjects selected" : string.Join(", ", selected);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    [NotifyPropertyChangedFor(nameof(CanEditSubjects))]
    private bool _isRemove;

    /// <summary>
    /// Choosing removal makes the item valid whatever is ticked; otherwise at least RequiredCount
    /// ticks are needed, so with a required count of 2, one tick is invalid and two are valid.
    /// </summary>
    public bool IsValid => IsRemove || SubjectChoices.Count(choice => choice.IsSelected) >= RequiredCount;

    public bool CanEditSubjects => !IsRemove;

    /// <summary>
    /// The ticked ids are included even when removing, so a consumer must check Remove before
    /// applying them.
    /// </summary>
    public OutcomeArityRepairChange BuildChange() => new(
        Target,
        IsRemove,
        SubjectChoices
            .Where(choice => choice.IsSelected)
            .Select(choice => choice.Tag.Id)
            .ToList());

    private void OnSubjectChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // The three derived properties read the ticks live, so they are raised here by hand; the
        // checklist's other property changes do not affect them.
        if (args.PropertyName == nameof(OutcomeArityRepairSubjectChoice.IsSelected))
        {
            OnPropertyChanged(nameof(SelectedSummary));
            OnPropertyChanged(nameof(ExistingSubjectsText));
            OnPropertyChanged(nameof(IsValid));
        }
    }
}
