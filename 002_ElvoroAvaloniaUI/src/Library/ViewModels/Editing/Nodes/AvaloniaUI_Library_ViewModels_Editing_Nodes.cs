/*
 * View models for two repair dialogs: one collects a finite numeric scale for each consequence,
 * the other gathers per-row subject changes against a required count. Each dialog wraps its
 * targets in one row view model apiece, in the order given. TryBuildPlan checks every row, sets
 * ValidationMessage and returns false with a null result if any row is invalid, and otherwise
 * clears the message and builds the result from all rows.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Items.Consequences;
using Elvoro.Core.Ids;
namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

internal sealed record OutcomeScaleRepairTarget(
    string Location,
    WorkspaceManager Workspace,
    SceneId? SceneId,
    FocusConnectId? ConnectorId,
    ConsequenceData Consequence);

internal sealed partial class OutcomeScaleRepairItemViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsValid))]
    private string _scaleText;

    public OutcomeScaleRepairItemViewModel(OutcomeScaleRepairTarget target)
    {
        Target = target;
        // Starting at "0" makes a fresh row valid before the user edits it.
        ScaleText = "0";
    }

    public OutcomeScaleRepairTarget Target { get; }

    public string Location => Target.Location;

    /// <summary>
    /// For example, three subject tag ids show as "3 subject(s)".
    /// </summary>
    public string ExistingSubjectsText =>
        Target.Consequence.SubjectTagIds.Count == 0 ? "No subjects"
        : $"{Target.Consequence.SubjectTagIds.Count} subject(s)";

    /// <summary>
    /// Text that parses to NaN or infinity fails the finite check, so only real numbers count as
    /// valid.
    /// </summary>
    public bool IsValid =>
        double.TryParse(ScaleText, out var value) && double.IsFinite(value);

    public bool TryGetValue(out double value) =>
        double.TryParse(ScaleText, out value) && double.IsFinite(value);
}

internal sealed partial class OutcomeScaleRepairDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _validationMessage = string.Empty;

    public OutcomeScaleRepairDialogViewModel(
        IReadOnlyList<OutcomeScaleRepairTarget> targets)
    {
        Items = new ObservableCollection<OutcomeScaleRepairItemViewModel>(
            targets.Select(target => new OutcomeScaleRepairItemViewModel(target)));
    }

    public ObservableCollection<OutcomeScaleRepairItemViewModel> Items { get; }

    public bool TryBuildPlan(
        out IReadOnlyDictionary<ConsequenceId, double>? values)
    {
        var invalid = Items.Where(item => !item.IsValid).ToList();
        // One invalid row blocks the whole plan, so no partial result is returned.
        if (invalid.Count > 0)
        {
            ValidationMessage = "Enter a finite number for every consequence.";
            values = null;
            return false;
        }

        ValidationMessage = string.Empty;
        // Keys are consequence ids, so two rows targeting the same consequence would make
        // ToDictionary throw.
        values = Items.ToDictionary(
            item => item.Target.Consequence.Id,
            item => { item.TryGetValue(out var value); return value; });
        return true;
    }
}

internal sealed partial class OutcomeArityRepairDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _validationMessage = string.Empty;

    public OutcomeArityRepairDialogViewModel(
        IReadOnlyList<OutcomeArityRepairTarget> targets,
        int requiredCount)
    {
        RequiredCount = requiredCount;
        // Each row receives the same requiredCount that the dialog exposes as RequiredCount.
        Items = new ObservableCollection<OutcomeArityRepairItemViewModel>(
            targets.Select(target =>
                new OutcomeArityRepairItemViewModel(target, requiredCount)));
    }

    public int RequiredCount { get; }

    public ObservableCollection<OutcomeArityRepairItemViewModel> Items { get; }

    public bool TryBuildPlan(out OutcomeArityRepairPlan? plan)
    {
        var invalid = Items.Where(item => !item.IsValid).ToList();
        if (invalid.Count > 0)
        {
            ValidationMessage =
                $"Choose at least {RequiredCount} subject(s) for each row, or mark it for removal.";
            plan = null;
            return false;
        }

        ValidationMessage = string.Empty;
        // The plan holds one change per row, in Items order, including rows marked for removal.
        plan = new OutcomeArityRepairPlan(
            Items.Select(item => item.BuildChange()).ToList());
        return true;
    }
}
