/*
 * Shows one week of either word-count or editing-time goal progress taken from a shared
 * GoalsPaneViewModel, with the kind fixed at construction choosing the source list, goal and
 * labels. The constructor subscribes to the source's change notifications and re-raises only the
 * relevant ones. Teardown must be called to unsubscribe, because the handler lets the source keep
 * this pane alive.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elvoro.AvaloniaUI.Canvas;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;

public sealed class GoalWeekPaneViewModel : ObservableObject, ICanvasPaneViewModel
{
    private readonly GoalsPaneViewModel _source;
    /// <summary>
    /// Every property below tests for Words, so any other kind gets the time variant.
    /// </summary>
    private readonly GoalWeekKind _kind;

    public Camera Camera { get; } = new();

    public GoalWeekPaneViewModel(GoalsPaneViewModel source, GoalWeekKind kind)
    {
        _source = source;
        _kind = kind;
        _source.PropertyChanged += OnSourcePropertyChanged;
    }

    public string ValueSuffix => _kind == GoalWeekKind.Words ? "words" : "min";
    public IReadOnlyList<GoalDayCellVm> WeekDays =>
        _kind == GoalWeekKind.Words ? _source.WeekDays : _source.TimeWeekDays;
    /// <summary>
    /// Also true for an empty list, since All returns true when there are no elements.
    /// </summary>
    public bool HasNoData => WeekDays.All(day => !day.HasData);
    public string EmptyStateText =>
        _kind == GoalWeekKind.Words
            ? "Write in a scene to start tracking daily word progress."
            : "Start writing to track active editing time.";
    public int Goal => _kind == GoalWeekKind.Words ? _source.DailyGoalTarget : _source.DailyTimeGoalTarget;

    /// <summary>
    /// Only the sign matters: -3 steps back a single day, like -1, and zero does nothing.
    /// </summary>
    public void StepAnchorDay(int direction)
    {
        if (direction < 0)
        {
            _source.PrevDayCommand.Execute(null);
        }
        else if (direction > 0)
        {
            _source.NextDayCommand.Execute(null);
        }
    }

    /// <summary>
    /// Only the day list and goal matching this pane's kind are forwarded; the day list raises WeekDays and
    /// HasNoData together because HasNoData is computed from WeekDays.
    /// </summary>
    private void OnSourcePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var goalPropertyName = _kind == GoalWeekKind.Words ? nameof(GoalsPaneViewModel.DailyGoalTarget) : nameof(GoalsPaneViewModel.DailyTimeGoalTarget);
        if (e.PropertyName == goalPropertyName)
        {
            OnPropertyChanged(nameof(Goal));
            // Goal changes don't affect the day list, so WeekDays is not re-raised here.
            return;
        }

        var targetPropertyName = _kind == GoalWeekKind.Words ? nameof(GoalsPaneViewModel.WeekDays) : nameof(GoalsPaneViewModel.TimeWeekDays);
        if (e.PropertyName != targetPropertyName)
        {
            return;
        }

        OnPropertyChanged(nameof(WeekDays));
        OnPropertyChanged(nameof(HasNoData));
    }

    /// <summary>
    /// Without this call the source keeps invoking the handler on a discarded pane.
    /// </summary>
    public void Teardown() => _source.PropertyChanged -= OnSourcePropertyChanged;
}
