namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The two views of the metrics page: one metric plotted across the story, or metric averages by scope.
/// </summary>
public enum BetaMetricsViewTab
{
    Graph,
    Overview,
}
