namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;

/// <summary>
/// Which daily goal a goal-week chart plots.
/// </summary>
public enum GoalWeekKind
{
    /// <summary>Words written per day against the daily word goal.</summary>
    Words,

    /// <summary>Minutes written per day against the daily time goal.</summary>
    Time,
}
