/*
 * Lets an outcome editor view model open dialogs by handing it three async callbacks whenever the
 * control's data context becomes an OutcomeEditorViewModel. The callbacks confirm a scale policy
 * change, collect scale repair values keyed by consequence id, and obtain an arity repair plan.
 * Each dialog opens over this control's top-level.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Nodes;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

public partial class OutcomeEditorView : UserControl
{
    public OutcomeEditorView()
    {
        InitializeComponent();
        // Rewiring on each data context change gives every newly assigned view model its
        // callbacks.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // A null or other data context leaves the callbacks unset.
        if (DataContext is OutcomeEditorViewModel editor)
        {
            editor.ConfirmScalePolicy = ShowScalePolicyConfirmationAsync;
            editor.EditScaleRepairs = EditScaleRepairsAsync;
            editor.ConfirmArityRepair = ShowArityRepairConfirmationAsync;
        }
    }

    private async Task<bool> ShowScalePolicyConfirmationAsync(
        string title,
        string body)
    {
        var result = await MessageDialog.ConfirmAsync(
            TopLevel.GetTopLevel(this),
            title,
            body,
            "Apply change",
            null,
            MessageTone.Warning,
            "Cancel");
        // Only the primary "Apply change" choice counts as consent; any other result gives false.
        return result == MessageResult.Primary;
    }

    private async Task<IReadOnlyDictionary<Elvoro.Core.Ids.ConsequenceId, double>?>
        EditScaleRepairsAsync(IReadOnlyList<OutcomeScaleRepairTarget> targets)
    {
        // Modal windows need an owning Window, so without one this returns null and shows nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;

        var dialog = new OutcomeScaleRepairDialogViewModel(targets);
        var window = new OutcomeScaleRepairWindow { DataContext = dialog };
        return await window.ShowDialog<IReadOnlyDictionary<Elvoro.Core.Ids.ConsequenceId, double>?>(owner);
    }

    private async Task<OutcomeArityRepairPlan?> ShowArityRepairConfirmationAsync(
        IReadOnlyList<OutcomeArityRepairTarget> targets,
        int requiredCount)
    {
        if (TopLevel.GetTopLevel(this) is not Window owner)
            return null;

        var dialog = new OutcomeArityRepairDialogViewModel(targets, requiredCount);
        var window = new OutcomeArityRepairWindow { DataContext = dialog };
        // The awaited window result, possibly null, goes straight back to the view model.
        return await window.ShowDialog<OutcomeArityRepairPlan?>(owner);
    }
}
