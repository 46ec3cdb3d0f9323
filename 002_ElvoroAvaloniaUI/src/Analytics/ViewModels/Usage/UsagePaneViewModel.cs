using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Usage;
using Elvoro.AppDomain.Analysis;
using Elvoro.AvaloniaUI.Mvvm;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// The Usage analytics pane: a month's usage calendar (the month navigator turning
/// pages), a summary over the chosen day or scope and the word-count and status-mix trends.
/// Fed entirely by the usage log (<see cref="ProjectManager.UsageHistory"/>), read during a Refresh --
/// it subscribes to nothing.
/// </summary>
/// <remarks>
/// <para>Refresh strategy: read-on-demand, never a push subscription. Project state
/// changes arrive through <see cref="Reconcile"/>.
/// A one-minute timer only runs while the pane is active
/// (<see cref="SetActive"/>), refreshing solely when the viewed
/// month is the current one so "today's" highlight and figures tick along; past months stay put until another
/// refresh.
/// </para>
/// </remarks>
public sealed partial class UsagePaneViewModel : ObservableObject, IAnalyticsPane, IMutationReconciler<AnalysisFilter>
{
    // How often the live timer refreshes while the current month is shown.
    static readonly TimeSpan LiveRefreshInterval = TimeSpan.FromSeconds(60);

    readonly DispatcherTimer _liveTimer;
    readonly ProjectManager _project;

    /// <inheritdoc />
    public bool UsesAnalysisFilter => false;

    /// <inheritdoc />
    public bool RefreshOnActivation => true;

    /// <inheritdoc />
    public MutationInterest MutationInterest { get; } = new MutationInterest(EntityKinds.Project, ChangeAspects.Everything);

    public ObservableCollection<UsageDayCellVm> Days { get; } = new();

    /// <summary>
    /// Fixed Sunday-first order, which must match the lead padding in Refresh whatever the current
    /// culture's first weekday is.
    /// </summary>
    public IReadOnlyList<string> WeekdayHeaders { get; } = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];

    /// <summary>The current month-calendar page's name (e.g. "November 2026"); bound to the grid's title.</summary>
    [ObservableProperty] private string _monthTitle = string.Empty;

    [ObservableProperty] private bool _canGoNextMonth;
    [ObservableProperty] private bool _canGoPrevMonth;

    /// <summary>The ◀ ▶ scope pill's current label -- one of <see cref="UsageSummaryScopeDisplay"/>.</summary>
    [ObservableProperty] private string _scopeButtonLabel = string.Empty;

    /// <summary>The year-first month picker's open state; bound to the grid title's Flyout.</summary>
    [ObservableProperty] private bool _isMonthPickerOpen;

    /// <summary>The picker's browsed year; bound to the Flyout's year label.</summary>
    [ObservableProperty] private string _pickerYearLabel = string.Empty;

    [ObservableProperty] private bool _canPickerPrevYear;
    [ObservableProperty] private bool _canPickerNextYear;

    /// <summary>The picker's edge ◀/▶ actions -- step a year within the tracked span.</summary>
    [RelayCommand]
    private void PickerPrevYear()
    {
        // The flags from RebuildMonthPicker keep the browsed year between the start year and the
        // current year.
        if (!CanPickerPrevYear)
        {
            return;
        }
        _pickerYear--;
        RebuildMonthPicker();
    }

    [RelayCommand]
    private void PickerNextYear()
    {
        if (!CanPickerNextYear)
        {
            return;
        }
        _pickerYear++;
        RebuildMonthPicker();
    }

    public ObservableCollection<UsageMonthCellVm> Months { get; } = new();

    public ObservableCollection<PromotionBreakdownRow> PromotionBreakdown { get; } = new();

    [ObservableProperty] private string _summaryTitle = string.Empty;
    [ObservableProperty] private string _summaryTimeText = string.Empty;
    [ObservableProperty] private string _summaryPromotionsText = string.Empty;
    [ObservableProperty] private bool _summaryHasPromotions;
    [ObservableProperty] private bool _summaryHasWarning;
    [ObservableProperty] private string _summaryWarningText = string.Empty;
    [ObservableProperty] private bool _hasAnyData;
    [ObservableProperty] private bool _hasSelectedDay;

    /// <summary>
    /// The status stacked area graph's points in calendar order.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<StatusTrendPoint> _statusTrend = Array.Empty<StatusTrendPoint>();

    /// <summary>True while the status stacked area graph should render.</summary>
    [ObservableProperty] private bool _hasStatusTrend;

    /// <summary>The word-count line graph's pane.</summary>
    public WordCountTrendPaneViewModel WordCountTrendPane { get; }

    /// <summary>The status stacked-area graph's pane.</summary>
    public StatusStackedAreaPaneViewModel StatusStackedAreaPane { get; }

    /// <summary>
    /// Every day's recorded word-count reading in calendar order.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<WordCountTrendPoint> _wordCountTrend = Array.Empty<WordCountTrendPoint>();

    /// <summary>True while the word-count line graph should render.</summary>
    [ObservableProperty] private bool _hasWordCountTrend;

    /// <summary>The month currently shown in the calendar navigator (its first day).</summary>
    private DateOnly _monthAnchor;

    /// <summary>Which span the ◀ ▶ pill currently counts over (<see cref="UsageSummaryScope"/>).</summary>
    private UsageSummaryScope _scope = UsageSummaryScope.Month;

    /// <summary>The day a click-select has pinned (<see cref="SelectDay"/>); present only while the shown
    /// month still holds it -- switching months clears it.</summary>
    private DateOnly? _selectedDate;

    /// <summary>The year the picker Flyout currently browses.</summary>
    private int _pickerYear;

    public UsagePaneViewModel(ProjectManager project)
    {
        _project = project;

        // The anchor is always the first day of a month; AddMonths on day 1 keeps it there.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        _monthAnchor = new DateOnly(today.Year, today.Month, 1);

        // The timer is created stopped and only runs once SetActive(true) is called.
        _liveTimer = new DispatcherTimer { Interval = LiveRefreshInterval };
        _liveTimer.Tick += OnLiveTick;
        WordCountTrendPane = new WordCountTrendPaneViewModel();
        StatusStackedAreaPane = new StatusStackedAreaPaneViewModel();

        // An initial refresh fills the pane before it is first activated.
        Refresh();
    }

    /// <summary>The ◀ Older action: one month back.</summary>
    [RelayCommand]
    private void PrevMonth()
    {
        // Together with CanGoNextMonth, this keeps the anchor between StartMonth() and
        // CurrentMonth().
        if (!CanGoPrevMonth)
        {
            return;
        }
        _monthAnchor = _monthAnchor.AddMonths(-1);
        _selectedDate = null;             // the pinned day belongs to the displaced month
        Refresh();
    }

    /// <summary>The ▶ Newer action: one month forward (never past the current month).</summary>
    [RelayCommand]
    private void NextMonth()
    {
        if (!CanGoNextMonth)
        {
            return;
        }
        _monthAnchor = _monthAnchor.AddMonths(1);
        _selectedDate = null;
        Refresh();
    }

    /// <summary>
    /// Advances the summary-scope pill: Today -> Month -> Year -> Total -> Today. Cycling
    /// the scope also clears a click-pinned selection -- the breakdown shows either the
    /// click OR the scope, never both.
    /// </summary>
    [RelayCommand]
    private void CycleScope()
    {
        // The default arm covers Total, which wraps back to Today.
        _scope = _scope switch
        {
            UsageSummaryScope.Today => UsageSummaryScope.Month,
            UsageSummaryScope.Month => UsageSummaryScope.Year,
            UsageSummaryScope.Year => UsageSummaryScope.Total,
            _ => UsageSummaryScope.Today
        };
        _selectedDate = null;
        Refresh();
    }

    /// <summary>
    /// Pins the clicked day into the summary and refreshes.
    /// </summary>
    private void SelectDay(DateOnly date)
    {
        // This is only reached from cells with a pick action, so never for future days.
        _selectedDate = date;
        Refresh();
    }

    /// <summary>Clears the click-pinned selection, if any.</summary>
    [RelayCommand]
    private void ClearDaySelection()
    {
        // Nothing is pinned, so the refresh is skipped.
        if (!_selectedDate.HasValue)
        {
            return;
        }
        _selectedDate = null;
        Refresh();
    }

    /// <summary>Rebuilds the current month's cells, the buttons' enable states and
    /// the headline from the usage log (idempotent).</summary>
    public void Refresh()
    {
        UsageHistory history = _project.UsageHistory;
        // Today is read once per refresh so the cells and the summary agree even across midnight.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);

        MonthTitle = _monthAnchor.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        int daysInMonth = DateTime.DaysInMonth(_monthAnchor.Year, _monthAnchor.Month);
        // Warning deltas are fetched for the shown month only, while word-count deltas cover the
        // whole log.
        IReadOnlyDictionary<DateOnly, int> warningDeltas = history.WarningDeltasForMonth(_monthAnchor, daysInMonth);
        IReadOnlyDictionary<DateOnly, int> wordCountDeltas = history.AllWordCountDeltas();

        // The month's busiest day paces every bar.
        int busiestSeconds = 0;
        for (int day = 1; day <= daysInMonth; day++)
        {
            // This first pass only finds the maximum, because every cell's bar fraction needs it
            // before any cell is built.
            DailyUsage? entry = history.Find(new DateOnly(_monthAnchor.Year, _monthAnchor.Month, day));
            if (entry is not null)
            {
                busiestSeconds = Math.Max(busiestSeconds, entry.ActiveSeconds);
            }
        }

        // A fresh pass (leading blanks pad aside, it's recreated per refresh).
        var cells = new List<UsageDayCellVm>((int)_monthAnchor.DayOfWeek + daysInMonth);

        // Sunday-first grid: blanks pad the lead in (DayOfWeek=Sunday -> 0 pads).
        for (int leadPad = 0; leadPad < (int)_monthAnchor.DayOfWeek; leadPad++)
        {
            // One blank per weekday before the 1st. A month starting on Wednesday gets 3 blanks,
            // which lines day 1 up under the fixed Sunday-first headers.
            cells.Add(UsageDayCellVm.Blank);
        }

        for (int day = 1; day <= daysInMonth; day++)
        {
            DateOnly date = new(_monthAnchor.Year, _monthAnchor.Month, day);
            DailyUsage? entry = history.Find(date);
            // Bars scale to the month's busiest day, which gets 1.0. For example, 1800 s against a
            // busiest 3600 s gives 0.5. When no day has time, every bar is 0 and nothing is
            // divided by zero.
            double fraction = busiestSeconds > 0 && entry is not null
                ? (double)entry.ActiveSeconds / busiestSeconds
                : 0;

            // Future cells get a null action: un-clickable.
            cells.Add(new UsageDayCellVm(date, entry, warningDeltas.TryGetValue(date, out int warnDelta) ? warnDelta : null, wordCountDeltas.TryGetValue(date, out int wordDelta) ? wordDelta : null, isToday: date == today, isSelected: _selectedDate == date, intensity: fraction, select: date > today ? null : SelectDay));
        }

        // Synced in place so the bound collection is reused across refreshes.
        Elvoro.AvaloniaUI.Mvvm.CollectionSync.SyncInPlace(Days, cells);

        // Both trend graphs are global (every day in the log, not just the shown
        // month) so they read as history across months rather than rebasing
        // on navigation.
        StatusTrend = history.Days
            .Where(static entry => entry.HasStatusSnapshot)
            .Select(static entry => new StatusTrendPoint(
                entry.Date,
                entry.OutlineCount.GetValueOrDefault(),
                entry.DraftCount.GetValueOrDefault(),
                entry.RevisedCount.GetValueOrDefault(),
                entry.DoneCount.GetValueOrDefault()))
            .ToList();
        HasStatusTrend = StatusTrend.Count > 0;

        // Every day with a word-count reading.
        WordCountTrend = history.Days
            .Where(static entry => entry.WordCount is not null)
            .Select(static entry => new WordCountTrendPoint(entry.Date, entry.WordCount!.Value))
            .ToList();
        HasWordCountTrend = WordCountTrend.Count > 0;
        HasAnyData = history.Days.Count > 0;
        // The child panes receive the lists only after both are rebuilt.
        WordCountTrendPane.WordCountTrend = WordCountTrend;
        StatusStackedAreaPane.StatusTrend = StatusTrend;

        // Navigation enablement: back ends at the tracked span's first month,
        // forward ends at the current month.
        CanGoPrevMonth = _monthAnchor > StartMonth();
        CanGoNextMonth = _monthAnchor < CurrentMonth();

        // The summary runs last and may drop a pin that no longer falls in the shown month. No
        // cell was marked selected for such a pin, since its date is outside the grid.
        UpdateSummary(history, today);
    }

    /// <summary>
    /// A Project state change routes here; read-on-demand by contract -- no push subscription.
    /// </summary>
    public void Reconcile(AnalysisFilter context) => Refresh();

    /// <summary>Pane-activation gating: called as the Usage pane becomes / stops being
    /// the active pane. The live timer runs only while active.</summary>
    public void SetActive(bool active)
    {
        if (active)
        {
            // Repeated calls with the same state change nothing.
            if (!_liveTimer.IsEnabled)
            {
                _liveTimer.Start();
            }
        }
        else if (_liveTimer.IsEnabled)
        {
            _liveTimer.Stop();
        }
    }

    /// <summary>Stops the timer and unhooks the tick (Window Closed; idempotent).</summary>
    public void Teardown()
    {
        _liveTimer.Stop();
        _liveTimer.Tick -= OnLiveTick;
    }

    /// <summary>
    /// The live headline: while the current month is shown the period is still open,
    /// so refresh once a minute; other months are left alone.
    /// </summary>
    private void OnLiveTick(object? sender, EventArgs e)
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // Only year and month are compared, so ticks refresh all month long. After midnight
        // crosses into a new month, the anchor still holds the old month and ticking stops
        // refreshing it.
        if (_monthAnchor.Year == today.Year && _monthAnchor.Month == today.Month)
        {
            Refresh();
        }
    }

    /// <summary>The tracked span's first day's month, local calendar (the ◀ button's limit).</summary>
    private DateOnly StartMonth()
    {
        // The start time is converted to local time so the limit matches the local-calendar days
        // of the grid.
        DateTime started = _project.UsageHistory.StartedAt.LocalDateTime;
        return new DateOnly(started.Year, started.Month, 1);
    }

    /// <summary>Today's month, local calendar (the ▶ button's limit).</summary>
    private static DateOnly CurrentMonth()
    {
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        return new DateOnly(today.Year, today.Month, 1);
    }

    /// <summary>
    /// Rebuilds the picker Flyout's twelve month cells for the browsed year --
    /// months before the tracked span start or after the current month are disabled
    /// cells, and the page's own month is marked (<see cref="UsageMonthCellVm.IsShownMonth"/>);
    /// the year arrows are limited to the tracked span.
    /// </summary>
    private void RebuildMonthPicker()
    {
        DateOnly startMonth = StartMonth();
        DateOnly currentMonth = CurrentMonth();
        DateTimeFormatInfo format = CultureInfo.CurrentCulture.DateTimeFormat;

        PickerYearLabel = _pickerYear.ToString(CultureInfo.CurrentCulture);
        // The year arrows stop at the start year and the current year.
        CanPickerPrevYear = _pickerYear > startMonth.Year;
        CanPickerNextYear = _pickerYear < currentMonth.Year;

        var cells = new List<UsageMonthCellVm>(12);
        for (int month = 1; month <= 12; month++)
        {
            // Months outside the tracked span are still listed but marked out of range.
            DateOnly candidate = new(_pickerYear, month, 1);
            cells.Add(new UsageMonthCellVm(
                _pickerYear,
                month,
                format.GetAbbreviatedMonthName(month),
                isEnabled: candidate >= startMonth && candidate <= currentMonth,
                isCurrent: candidate.Year == _monthAnchor.Year && candidate.Month == _monthAnchor.Month,
                select: JumpToMonth));
        }
        Months.SyncInPlace(cells);
    }

    /// <summary>Opening the picker starts it on the shown month's year.</summary>
    partial void OnIsMonthPickerOpenChanged(bool value)
    {
        // Closing does nothing; the twelve cells are only rebuilt when the picker opens.
        if (!value)
        {
            return;
        }
        // Each opening resets browsing to the shown month's year.
        _pickerYear = _monthAnchor.Year;
        RebuildMonthPicker();
    }

    /// <summary>The picker's month-cell action: jumps the calendar to that
    /// month and closes the Flyout.</summary>
    private void JumpToMonth(DateOnly target)
    {
        _monthAnchor = target;
        _selectedDate = null;
        // Closing re-enters OnIsMonthPickerOpenChanged, which returns at once for false.
        IsMonthPickerOpen = false;
        Refresh();
    }

    /// <summary>
    /// Rebuilds the summary header card -- selected day (when present) or
    /// scope title, total time, promotions, per-transition rows, warning delta, and
    /// both mode flags.
    /// </summary>
    private void UpdateSummary(UsageHistory history, DateOnly today)
    {
        DateOnly scopeFirst, scopeLast;
        bool uncapped = false;   // Total scope: the warning delta starts at the earliest reading
        // A pin only counts while it falls in the shown month. Otherwise the summary falls back to
        // the scope and the pin is dropped.
        if (_selectedDate is DateOnly pinned && pinned.Year == _monthAnchor.Year && pinned.Month == _monthAnchor.Month)
        {
            HasSelectedDay = true;
            scopeFirst = scopeLast = pinned;
            SummaryTitle = pinned.ToString("ddd, MMM d", CultureInfo.CurrentCulture);
        }
        else
        {
            _selectedDate = null;   // stale pin carried across navigation
            HasSelectedDay = false;
            // The pill label is only refreshed here, so while a day is pinned it keeps its last
            // label.
            ScopeButtonLabel = UsageSummaryScopeDisplay.For(_scope);

            switch (_scope)
            {
                case UsageSummaryScope.Today:
                    // Today scope always uses the real current date, even when another month is on
                    // screen.
                    scopeFirst = scopeLast = today;
                    SummaryTitle = "Today";
                    break;
                case UsageSummaryScope.Year:
                    // Year scope follows the shown month's year, not the current year.
                    scopeFirst = new DateOnly(_monthAnchor.Year, 1, 1);
                    scopeLast = new DateOnly(_monthAnchor.Year, 12, 31);
                    SummaryTitle = _monthAnchor.Year.ToString(CultureInfo.CurrentCulture);
                    break;
                case UsageSummaryScope.Total:
                    uncapped = true;
                    // Total spans the log's first to last entries. With an empty log both ends are
                    // today, so every sum below is zero.
                    scopeFirst = history.Days.Count > 0 ? history.Days.First().Date : today;
                    scopeLast = history.Days.Count > 0 ? history.Days.Last().Date : today;
                    SummaryTitle = "All time";
                    break;
                default:    // Month
                    scopeFirst = _monthAnchor;
                    // The last day of the month is the anchor plus its length minus one. For
                    // example, Feb 2024 has 29 days, so 1 + 28 gives Feb 29.
                    scopeLast = _monthAnchor.AddDays(DateTime.DaysInMonth(_monthAnchor.Year, _monthAnchor.Month) - 1);
                    SummaryTitle = "This month";
                    break;
            }
        }

        // Only days inside the scope count, and both ends are inclusive.
        int activeSeconds = 0, outlineToDraft = 0, draftToRevised = 0, revisedToDone = 0, otherTransitions = 0;
        foreach (DailyUsage entry in history.Days)
        {
            if (entry.Date < scopeFirst || entry.Date > scopeLast)
            {
                continue;
            }
            activeSeconds += entry.ActiveSeconds;
            outlineToDraft += entry.OutlineToDraft;
            draftToRevised += entry.DraftToRevised;
            revisedToDone += entry.RevisedToDone;
            otherTransitions += entry.OtherTransitions;
        }
        SummaryTimeText = UsageFormat.Duration(activeSeconds, true);

        // Skipped-stage advances count as promotions alongside the three single-step transitions.
        int totalPromotions = outlineToDraft + draftToRevised + revisedToDone + otherTransitions;
        // Singular wording is used only for exactly one promotion.
        SummaryPromotionsText = totalPromotions == 1 ? "1 promotion" : $"{totalPromotions} promotions";
        SummaryHasPromotions = totalPromotions > 0;

        // Regressions are not tallied here.
        var breakdown = new List<PromotionBreakdownRow>(4);
        // Rows appear only for non-zero counts, so the breakdown is empty when there are no
        // promotions.
        if (outlineToDraft > 0)
        {
            breakdown.Add(new PromotionBreakdownRow("Outline → Draft", outlineToDraft));
        }
        if (draftToRevised > 0)
        {
            breakdown.Add(new PromotionBreakdownRow("Draft → Revised", draftToRevised));
        }
        if (revisedToDone > 0)
        {
            breakdown.Add(new PromotionBreakdownRow("Revised → Done", revisedToDone));
        }
        if (otherTransitions > 0)
        {
            breakdown.Add(new PromotionBreakdownRow("Skipped-stage advances", otherTransitions));
        }
        PromotionBreakdown.SyncInPlace(breakdown);

        // Total scope measures from the first warning reading ever recorded. Other scopes start
        // from the last reading before the scope's first day, so the delta covers change inside
        // the scope. For example, 12 warnings on Oct 31 and 9 by Nov 30 give "-3 warnings" for
        // November. If either end has no reading, the warning line is hidden.
        int? startCount = uncapped ? EarliestWarningCount(history) : history.LatestWarningCountOnOrBefore(scopeFirst.AddDays(-1));
        int? endCount = history.LatestWarningCountOnOrBefore(scopeLast);
        if (endCount is int endWarnings && startCount is int startWarnings)
        {
            int delta = endWarnings - startWarnings;
            SummaryHasWarning = true;
            // A negative delta already carries its minus sign, so only positive deltas get an
            // explicit "+".
            SummaryWarningText = delta < 0
                ? $"{delta} warnings"
                : delta > 0
                    ? $"+{delta} warnings"
                    : "no change";
        }
        else
        {
            SummaryHasWarning = false;
            SummaryWarningText = string.Empty;
        }
    }

    // Total scope: the first recorded WarningCount in the history (days with no
    // report -- the field null -- are skipped).
    private static int? EarliestWarningCount(UsageHistory history)
    {
        // Days without a report have a null count and are skipped, so the first non-null reading
        // wins; with none the result is null.
        foreach (DailyUsage entry in history.Days)
        {
            if (entry.WarningCount is int warnings)
            {
                return warnings;
            }
        }
        return null;
    }
}
