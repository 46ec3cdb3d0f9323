using System;
using System.Collections.Generic;
using System.Linq;

using Avalonia.Controls;

using Elvoro.AvaloniaUI.Analytics.Views.Graphs;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Timeline;

/// <summary>
/// The decisions while a new timeline is being made, picked in any order while the
/// graph keeps every possibility visible.
/// </summary>
public partial class TimelineCreatePanel : UserControl
{
    private TimelineChooserVm? _wiredVm;

    public TimelineCreatePanel()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>Asks the shell to leave the creating mode.</summary>
    public event Action? CloseRequested;

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Unhook the previous view model first, so a replaced one no longer drives this panel's
        // close event or canvas.
        if (_wiredVm is not null)
        {
            _wiredVm.CloseRequested -= RaiseCloseRequested;
            _wiredVm.PropertyChanged -= OnChooserPropertyChanged;
        }

        // The picker is cleared even when the new context is not a chooser, so stale picks never
        // stay on the canvas.
        DecisionCanvas.ClearNodePicker();
        _wiredVm = DataContext as TimelineChooserVm;
        if (_wiredVm is null)
        {
            return;
        }

        _wiredVm.CloseRequested += RaiseCloseRequested;
        _wiredVm.PropertyChanged += OnChooserPropertyChanged;

        // The callback reads the field, so a toggle acts on whichever chooser is wired at that
        // moment.
        DecisionCanvas.UseNodePicker(
            _wiredVm.InteractionLabel,
            focusId => _wiredVm!.ToggleOption(focusId));

        ApplyCanvasState();
    }

    private void OnChooserPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Only a Filter change reshapes the canvas; other property changes are ignored here.
        if (eventArgs.PropertyName == nameof(TimelineChooserVm.Filter))
        {
            ApplyCanvasState();
        }
    }

    /// <summary>
    /// The decisions a visitor may still pick and the ones already taken.
    /// </summary>
    private void ApplyCanvasState()
    {
        if (_wiredVm is null)
        {
            return;
        }

        IReadOnlyDictionary<System.Guid, FocusOptionVerdict> verdicts = _wiredVm.Filter.VerdictByOptionFocusId;
        // Without any Picked option, selectable is null so nothing is blocked; once one decision
        // is chosen, only options not RuledOut stay pickable.
        HashSet<System.Guid>? selectable = verdicts.Values.Any(verdict => verdict.State == FocusOptionState.Picked)
            ? verdicts.Where(pair => pair.Value.State != FocusOptionState.RuledOut).Select(pair => pair.Key)
                .ToHashSet()
            : null;
        HashSet<System.Guid> chosen = verdicts
            .Where(pair => pair.Value.State == FocusOptionState.Picked)
            .Select(pair => pair.Key)
            .ToHashSet();
        DecisionCanvas.ApplyNodePickerState(selectable, chosen);
    }

    private void RaiseCloseRequested()
    {
        CloseRequested?.Invoke();
    }
}
