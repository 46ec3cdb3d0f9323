/*
 * Edits a single Outcome through bound properties and pushes each change to the library, either as
 * a command or through a library setter. Each apply step first compares the pending value with the
 * domain outcome and does nothing when they match. Changes to count and scale policy can affect
 * existing consequences, so they first query the library and may wait on host-supplied callback
 * dialogs. When the user cancels or the library reports failure, the count, policy and terminal
 * fields are reset to the domain value. CommitAllEdits flushes every pending field, and
 * RefreshFromDomain reloads them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Outcomes;
using Elvoro.Commands.AppDomain.Outcomes;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

public partial class OutcomeEditorViewModel : DockedEditorViewModelBase, ICommittable
{
    private readonly Outcome _key;
    private readonly LibraryViewModel _library;
    /// <summary>
    /// Stays set while ApplyArity awaits its dialog, so a second call made during that await
    /// returns instead of opening another dialog.
    /// </summary>
    private bool _isApplyingArity;
    private bool _isApplyingScalePolicy;

    /// <summary>
    /// Takes a title and a message. When it is null, a policy change that would clear numbers
    /// counts as declined and is reverted.
    /// </summary>
    public Func<string, string, Task<bool>>? ConfirmScalePolicy { get; set; }
    /// <summary>
    /// When this is null, or when it returns null, a switch to Required that affects consequences
    /// is cancelled.
    /// </summary>
    internal Func<IReadOnlyList<OutcomeScaleRepairTarget>, Task<IReadOnlyDictionary<ConsequenceId, double>?>>? EditScaleRepairs { get; set; }
    /// <summary>
    /// A null plan cancels the count change and restores the text.
    /// </summary>
    internal Func<IReadOnlyList<OutcomeArityRepairTarget>, int, Task<OutcomeArityRepairPlan?>>? ConfirmArityRepair { get; set; }
    public IReadOnlyList<OutcomeScalePolicy> ScalePolicies { get; } = Enum.GetValues<OutcomeScalePolicy>().ToList();

    [ObservableProperty] private string _colorHex;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _countText;
    [ObservableProperty] private OutcomeScalePolicy _scalePolicy;
    [ObservableProperty] private bool _isTerminal;

    /// <summary>
    /// Assigns the backing fields directly, so construction raises no change notifications and does
    /// not run OnIsTerminalChanged.
    /// </summary>
    public OutcomeEditorViewModel(LibraryViewModel library, Outcome key)
    {
        _library = library;
        _key = key;
        _name = key.Name;
        _colorHex = key.ColorHex;
        _countText = key.RequiredSubjectCount.ToString("G");
        _scalePolicy = key.ScalePolicy;
        _isTerminal = key.IsTerminal;
    }

    public override Guid Id => _key.Id.Value;

    /// <summary>
    /// Captures every field before any apply step runs, so each step re-applies the value the user
    /// entered. ApplyArity and ApplyScalePolicy are not awaited, so if one of them opens a dialog,
    /// this method returns before that change completes.
    /// </summary>
    public void CommitAllEdits()
    {
        var pendingName = Name;
        var pendingColor = ColorHex;
        var pendingCount = CountText;
        var pendingPolicy = ScalePolicy;
        var pendingTerminal = IsTerminal;

        Name = pendingName;
        ApplyName();
        ColorHex = pendingColor;
        ApplyColor();
        CountText = pendingCount;
        ApplyArity();
        ScalePolicy = pendingPolicy;
        ApplyScalePolicy();
        // Terminal changes have no apply step. OnIsTerminalChanged commits them as soon as the
        // property changes.
        IsTerminal = pendingTerminal;
    }

    protected override void Execute(Command command) => _library.Execute(command);

    /// <summary>
    /// Setting IsTerminal here reaches OnIsTerminalChanged only with the domain value, which that
    /// hook ignores.
    /// </summary>
    public override void RefreshFromDomain()
    {
        Name = _key.Name;
        ColorHex = _key.ColorHex;
        CountText = _key.RequiredSubjectCount.ToString("G");
        ScalePolicy = _key.ScalePolicy;
        IsTerminal = _key.IsTerminal;
    }

    [RelayCommand]
    private void ApplyName() => Commit(Name, _key.Name, () => new RenameOutcomeCommand(_library.Manager.OutcomeRegistry, _key, Name));

    [RelayCommand]
    private void ApplyColor()
    {
        // The comparison ignores case, so "#FF0000" against "#ff0000" counts as unchanged and
        // issues no command.
        if (string.Equals(ColorHex, _key.ColorHex, StringComparison.OrdinalIgnoreCase)) return;
        _library.Execute(new RecolorOutcomeCommand(_library.Manager.OutcomeRegistry, _key, ColorHex));
    }

    [RelayCommand]
    private async Task ApplyArity()
    {
        if (_isApplyingArity)
            return;

        _isApplyingArity = true;
        try
        {
            // Non-numeric or negative input such as "abc" or "-1" is left as typed, with no
            // rollback and no command.
            if (!int.TryParse(CountText, out var newCount) || newCount < 0) return;
            if (newCount == _key.RequiredSubjectCount) return; // unchanged

            var conflicts = _library.GetOutcomeArityConflictTargets(_key, newCount);
            if (conflicts.Count > 0)
            {
                var plan = ConfirmArityRepair == null
                    ? null
                    : await ConfirmArityRepair(conflicts, newCount);
                if (plan == null)
                {
                    CountText = _key.RequiredSubjectCount.ToString("G");
                    return;
                }

                // When there are conflicts, the repair replaces the plain SetOutcomeArity call,
                // and the method returns without calling it.
                var repairResult = _library.RepairOutcomeArity(_key, newCount, plan);
                if (!repairResult.Success)
                    CountText = _key.RequiredSubjectCount.ToString("G");
                return;
            }

            var result = _library.SetOutcomeArity(_key, newCount);
            if (!result.Success) CountText = _key.RequiredSubjectCount.ToString("G");
        }
        finally
        {
            // Runs on every early return and on exceptions, so a cancelled or failed attempt never
            // leaves the guard stuck.
            _isApplyingArity = false;
        }
    }

    [RelayCommand]
    private async Task ApplyScalePolicy()
    {
        if (_isApplyingScalePolicy)
            return;

        _isApplyingScalePolicy = true;
        try
        {
            if (ScalePolicy == _key.ScalePolicy) return; // unchanged

            // A count above zero means existing consequences would have their numbers changed, so
            // the user must confirm or supply values.
            var rewrites = _library.CountOutcomeScalePolicyRewrites(_key, ScalePolicy);
            IReadOnlyDictionary<ConsequenceId, double>? requiredScaleOverrides = null;
            if (rewrites > 0)
            {
                // Required needs a number for each affected consequence, so the user
                // supplies them. A null result means cancel.
                if (ScalePolicy == OutcomeScalePolicy.Required)
                {
                    var targets = _library.GetOutcomeScaleRepairTargets(_key);
                    requiredScaleOverrides = EditScaleRepairs == null
                        ? null
                        : await EditScaleRepairs(targets);
                    if (requiredScaleOverrides == null)
                    {
                        ScalePolicy = _key.ScalePolicy;
                        return;
                    }
                }
                else
                {
                    // The short-circuit treats a missing callback as false, which reverts the
                    // policy.
                    var confirmed = ConfirmScalePolicy != null &&
                                    await ConfirmScalePolicy("Change numeric policy?",
                                        $"This will clear numbers from {rewrites} existing consequence(s). This change can be undone.");
                    if (!confirmed)
                    {
                        ScalePolicy = _key.ScalePolicy;
                        return;
                    }
                }
            }

            // requiredScaleOverrides stays null unless a switch to Required affected consequences
            // and the user supplied numbers.
            var result = _library.SetOutcomeScalePolicy(_key, ScalePolicy, requiredScaleOverrides:
                requiredScaleOverrides);
            if (!result.Success) ScalePolicy = _key.ScalePolicy;
        }
        finally
        {
            _isApplyingScalePolicy = false;
        }
    }

    [RelayCommand]
    private Task PickColor() => RunColorPickerAsync(ColorHex, hex => { ColorHex = hex; ApplyColor(); });

    partial void OnIsTerminalChanged(bool value)
    {
        // When the rollback below resets IsTerminal to the domain value, this hook runs again and
        // exits here, so no loop occurs.
        if (value == _key.IsTerminal) return;
        if (!_library.SetOutcomeTerminal(_key, value).Success) IsTerminal = _key.IsTerminal;
    }
}
