/*
 * Shows the project's daily word-count and active-minute goals: today's progress, current streak
 * and a seven-day strip for each. Refresh reads the usage history, clamps the shared _daysBack
 * offset so the strip cannot end before the earliest recorded day, then rebuilds the word and time
 * properties. The navigation commands only move _daysBack and call Refresh. Goal edits, from the
 * step commands or typed text, are clamped and written to the usage history, then a flush is
 * requested. The view then updates either through a published usage change set or, when no event
 * sink was given, through a direct Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Analysis;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Usage;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.AvaloniaUI.Mvvm;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;

public sealed partial class GoalsPaneViewModel : ObservableObject, IAnalyticsPane, IMutationReconciler<AnalysisFilter>
{
    private const int GoalStepWords = 50;
    private const int TimeGoalStepMinutes = 15;
    private const int MaxDailyWordGoal = 1_000_000;
    /// <summary>
    /// Caps a time goal at a full day of minutes.
    /// </summary>
    private const int MaxDailyTimeGoalMinutes = 1_440;
    private const int WeekStripDays = 7;

    private readonly ProjectManager _project;
    private readonly Action _requestFlush;
    private readonly IMutationEvents? _mutationEvents;

    [ObservableProperty] private DateOnly _anchorDate;
    [ObservableProperty] private bool _canGoNextDay;
    [ObservableProperty] private bool _canGoPrevDay;
    [ObservableProperty] private int _currentStreak;
    [ObservableProperty] private int _dailyGoalTarget;
    [ObservableProperty] private int _dailyTimeGoalTarget;
    [ObservableProperty] private string _goalInputText = string.Empty;
    [ObservableProperty] private bool _hasGoal;
    [ObservableProperty] private bool _hasTimeGoal;
    [ObservableProperty] private bool _isAnchoredToday = true;
    [ObservableProperty] private string _streakText = string.Empty;
    [ObservableProperty] private int _timeCurrentStreak;
    [ObservableProperty] private string _timeGoalInputText = string.Empty;
    [ObservableProperty] private bool _timeGoalMet;
    [ObservableProperty] private double _timeProgressFraction;
    [ObservableProperty] private string _timeProgressText = string.Empty;
    [ObservableProperty] private string _timeStreakText = string.Empty;
    [ObservableProperty] private IReadOnlyList<GoalDayCellVm> _timeWeekDays = [];
    [ObservableProperty] private int _todayActiveMinutes;
    [ObservableProperty] private bool _todayGoalMet;
    [ObservableProperty] private double _todayProgressFraction;
    [ObservableProperty] private string _todayProgressText = string.Empty;
    [ObservableProperty] private int _todayWordsWritten;
    [ObservableProperty] private IReadOnlyList<GoalDayCellVm> _weekDays = [];
    [ObservableProperty] private string _weekRangeText = string.Empty;
    /// <summary>
    /// How many days the strip's end sits before today; 0 means the strip ends today. Refresh may
    /// lower it so the window stays within recorded history.
    /// </summary>
    private int _daysBack;

    public GoalsPaneViewModel(ProjectManager project, Action? requestFlush = null, IMutationEvents? mutationEvents = null)
    {
        _project = project;
        // A no-op default lets SetGoal and SetTimeGoal call the flush unconditionally.
        _requestFlush = requestFlush ?? (() => { });
        _mutationEvents = mutationEvents;
        // Refresh populates every bound property before the two week panes are built around this
        // instance.
        Refresh();
        WordGoalWeekPane = new GoalWeekPaneViewModel(this, GoalWeekKind.Words);
        TimeGoalWeekPane = new GoalWeekPaneViewModel(this, GoalWeekKind.Time);
    }

    public GoalWeekPaneViewModel WordGoalWeekPane { get; }

    public GoalWeekPaneViewModel TimeGoalWeekPane { get; }

    public bool UsesAnalysisFilter => false;

    public bool RefreshOnActivation => true;

    public MutationInterest MutationInterest { get; } = new(
        EntityKinds.Usage,
        ChangeAspects.Everything);

    public void Refresh()
    {
        UsageHistory usage = _project.UsageHistory;
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // This lazy query is enumerated afresh by both ClampAnchor and HasOlderDay.
        IEnumerable<DateOnly> recorded = usage.Days.Select(day => day.Date);
        // May lower _daysBack through the ref before the window end is derived from it.
        DateOnly windowEnd = ClampAnchor(ref _daysBack, recorded, today);
        AnchorDate = windowEnd;

        WeekRangeText = FormatWeekRange(windowEnd, _daysBack);
        // Stepping back is offered only when some recorded day lies before the current window end.
        CanGoPrevDay = HasOlderDay(recorded, windowEnd);
        CanGoNextDay = _daysBack > 0;
        IsAnchoredToday = _daysBack == 0;

        RefreshWordGoal(usage, today, windowEnd);
        RefreshTimeGoal(usage, today, windowEnd);
    }

    public void Reconcile(AnalysisFilter context) => Refresh();

    public void Teardown()
    {
        WordGoalWeekPane.Teardown();
        TimeGoalWeekPane.Teardown();
    }

    private void RefreshWordGoal(UsageHistory usage, DateOnly today, DateOnly windowEnd)
    {
        // Deltas can be negative, so the absolute value is used. A day with a delta of -300 shows
        // 300 words.
        IReadOnlyDictionary<DateOnly, int> wordDeltasByDay = usage.AllWordCountDeltas();

        // A missing or zero goal both mean no goal.
        DailyGoalTarget = usage.DailyWordGoal ?? 0;
        HasGoal = DailyGoalTarget > 0;
        // Writes the backing field directly so OnGoalInputTextChanged does not fire and feed the
        // value back into SetGoal.
        SyncGoalInputText(HasGoal ? DailyGoalTarget.ToString() : string.Empty);

        TodayWordsWritten = wordDeltasByDay.TryGetValue(today, out int todayDelta)
            ? Math.Abs(todayDelta)
            : 0;
        TodayGoalMet = HasGoal && TodayWordsWritten >= DailyGoalTarget;
        // For example, 450 words against a 1,000 goal gives 0.45, and 1,200 words is clamped to 1.
        TodayProgressFraction = HasGoal
            ? Math.Clamp((double)TodayWordsWritten / DailyGoalTarget, 0d, 1d)
            : 0d;
        TodayProgressText = $"{TodayWordsWritten:N0} / {DailyGoalTarget:N0} words";

        CurrentStreak = usage.CurrentWordStreak(today);
        StreakText = CurrentStreak == 1 ? "1 day streak" : $"{CurrentStreak} day streak";

        var weekDays = new List<GoalDayCellVm>(WeekStripDays);
        // Offsets run from 6 down to 0, so cells are oldest first and the last cell is the window
        // end itself.
        for (int offset = WeekStripDays - 1; offset >= 0; offset--)
        {
            DateOnly date = windowEnd.AddDays(-offset);
            bool recorded = wordDeltasByDay.TryGetValue(date, out int delta);
            int words = recorded ? Math.Abs(delta) : 0;
            // A day with no recorded entry never counts as meeting the goal, even though its count
            // is shown as 0.
            bool hitGoal = recorded && HasGoal && words >= DailyGoalTarget;
            weekDays.Add(new GoalDayCellVm(date, words, recorded, hitGoal));
        }

        WeekDays = weekDays;
    }

    private void RefreshTimeGoal(UsageHistory usage, DateOnly today, DateOnly windowEnd)
    {
        IReadOnlyDictionary<DateOnly, int> minutesByDay = usage.AllActiveMinutesByDay();

        DailyTimeGoalTarget = usage.DailyTimeGoalMinutes ?? 0;
        HasTimeGoal = DailyTimeGoalTarget > 0;
        SyncTimeGoalInputText(HasTimeGoal ? DailyTimeGoalTarget.ToString() : string.Empty);

        // A day with no entry reads as 0 minutes.
        TodayActiveMinutes = minutesByDay.GetValueOrDefault(today);
        TimeGoalMet = HasTimeGoal && TodayActiveMinutes >= DailyTimeGoalTarget;
        TimeProgressFraction = HasTimeGoal
            ? Math.Clamp((double)TodayActiveMinutes / DailyTimeGoalTarget, 0d, 1d)
            : 0d;
        TimeProgressText = $"{TodayActiveMinutes:N0} / {DailyTimeGoalTarget:N0} min";

        TimeCurrentStreak = usage.CurrentTimeStreak(today);
        TimeStreakText = TimeCurrentStreak == 1 ? "1 day streak" : $"{TimeCurrentStreak} day streak";

        var weekDays = new List<GoalDayCellVm>(WeekStripDays);
        for (int offset = WeekStripDays - 1; offset >= 0; offset--)
        {
            DateOnly date = windowEnd.AddDays(-offset);
            bool recorded = minutesByDay.TryGetValue(date, out int minutes);
            bool hitGoal = recorded && HasTimeGoal && minutes >= DailyTimeGoalTarget;
            weekDays.Add(new GoalDayCellVm(date, recorded ? minutes : 0, recorded, hitGoal));
        }

        TimeWeekDays = weekDays;
    }

    private static DateOnly ClampAnchor(
        ref int daysBack,
        IEnumerable<DateOnly> recordedDays,
        DateOnly today)
    {
        // With no offset, nothing is clamped and the window ends today, even when there is no
        // history.
        if (daysBack > 0)
        {
            // The cast to nullable makes an empty history yield null rather than a default date.
            DateOnly? earliestRecorded = recordedDays.OrderBy(day => day).Cast<DateOnly?>().FirstOrDefault();
            if (earliestRecorded is not { } earliest)
            {
                daysBack = 0;
            }
            else
            {
                // Walks the offset back toward today until the window end is no earlier than the
                // first recorded day. If the earliest day is 3 days ago and daysBack is 5, it
                // becomes 3.
                while (daysBack > 0 && today.AddDays(-daysBack) < earliest)
                {
                    daysBack--;
                }
            }
        }

        return today.AddDays(-daysBack);
    }

    private static bool HasOlderDay(IEnumerable<DateOnly> recordedDays, DateOnly anchor)
    {
        DateOnly olderAnchor = anchor.AddDays(-1);
        // True when any recorded day falls on or before the day before the anchor.
        return recordedDays.Any(day => day <= olderAnchor);
    }

    private static string FormatWeekRange(DateOnly windowEnd, int daysBack)
    {
        if (daysBack == 0)
        {
            return "Last 7 days";
        }

        // The start is six days before the end, so an end on the 10th gives a start on the 4th.
        DateOnly windowStart = windowEnd.AddDays(-WeekStripDays + 1);
        return windowStart.ToString("MMM d", CultureInfo.CurrentCulture) +
               " – " +
               windowEnd.ToString("MMM d", CultureInfo.CurrentCulture);
    }

    private void SetGoal(int goal)
    {
        // Negative requests clamp to 0, which Refresh then reads as no goal.
        int clamped = Math.Clamp(goal, 0, MaxDailyWordGoal);
        // An unchanged value skips the flush, the event and the refresh.
        if (_project.UsageHistory.DailyWordGoal == clamped)
        {
            return;
        }

        _project.UsageHistory.DailyWordGoal = clamped;
        _requestFlush();
        // With an event sink, the published usage change is left to drive the update. Without one,
        // the pane refreshes itself.
        if (_mutationEvents is not null)
        {
            _mutationEvents.Publish(ChangeSet.Create(EntityKinds.Usage, ChangeAspects.Everything));
        }
        else
        {
            Refresh();
        }
    }

    private void SyncGoalInputText(string value)
    {
        _goalInputText = value;
        OnPropertyChanged(nameof(GoalInputText));
    }

    [RelayCommand]
    private void IncrementGoal()
    {
        // The stored value is capped before adding the step. At the maximum, the sum clamps back
        // to the same value and SetGoal returns early.
        int current = Math.Min(_project.UsageHistory.DailyWordGoal ?? 0, MaxDailyWordGoal);
        SetGoal(current + GoalStepWords);
    }

    [RelayCommand]
    private void DecrementGoal()
    {
        // No lower cap is needed here: a goal of 30 becomes -20, which SetGoal clamps to 0 and so
        // clears the goal.
        int current = _project.UsageHistory.DailyWordGoal ?? 0;
        SetGoal(current - GoalStepWords);
    }

    private void SetTimeGoal(int goalMinutes)
    {
        // Same clamp-and-publish flow as SetGoal, bounded to 0 to 1,440 minutes.
        int clamped = Math.Clamp(goalMinutes, 0, MaxDailyTimeGoalMinutes);
        if (_project.UsageHistory.DailyTimeGoalMinutes == clamped)
        {
            return;
        }

        _project.UsageHistory.DailyTimeGoalMinutes = clamped;
        _requestFlush();
        if (_mutationEvents is not null)
        {
            _mutationEvents.Publish(ChangeSet.Create(EntityKinds.Usage, ChangeAspects.Everything));
        }
        else
        {
            Refresh();
        }
    }

    private void SyncTimeGoalInputText(string value)
    {
        _timeGoalInputText = value;
        OnPropertyChanged(nameof(TimeGoalInputText));
    }

    [RelayCommand]
    private void IncrementTimeGoal()
    {
        // Same capping as IncrementGoal, with a 15-minute step.
        int current = Math.Min(_project.UsageHistory.DailyTimeGoalMinutes ?? 0, MaxDailyTimeGoalMinutes);
        SetTimeGoal(current + TimeGoalStepMinutes);
    }

    [RelayCommand]
    private void DecrementTimeGoal()
    {
        int current = _project.UsageHistory.DailyTimeGoalMinutes ?? 0;
        SetTimeGoal(current - TimeGoalStepMinutes);
    }

    [RelayCommand]
    private void PrevDay()
    {
        // Relies on the flag from the last Refresh. An offset that runs past history is still
        // pulled back by ClampAnchor.
        if (!CanGoPrevDay)
        {
            return;
        }

        _daysBack += 1;
        Refresh();
    }

    [RelayCommand]
    private void NextDay()
    {
        // The flag is true only while _daysBack is above 0, so the offset never goes negative.
        if (!CanGoNextDay)
        {
            return;
        }

        _daysBack -= 1;
        Refresh();
    }

    [RelayCommand]
    private void ResetToToday()
    {
        // Already at today means nothing would change, so the refresh is skipped.
        if (IsAnchoredToday)
        {
            return;
        }

        _daysBack = 0;
        Refresh();
    }

    partial void OnGoalInputTextChanged(string value)
    {
        // Empty or non-numeric text is ignored and the stored goal stays. Clearing the box does
        // not clear the goal, but typing 0 does.
        if (!int.TryParse(value, out int goal))
        {
            return;
        }

        SetGoal(goal);
    }

    partial void OnTimeGoalInputTextChanged(string value)
    {
        // Same parsing rule as the word goal; the value is clamped by SetTimeGoal.
        if (!int.TryParse(value, out int goal))
        {
            return;
        }

        SetTimeGoal(goal);
    }
}
