using Elvoro.AvaloniaUI.BetaReading.ViewModels;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// Fit is a deliberate "set to the page" action: a fitted horizontal stretch,
/// when one is given, replaces <see cref="BetaChartViewState.XStretch"/> unless
/// the horizontal zoom was set by hand
/// (<see cref="BetaChartViewState.HasManualXStretch"/>), which still wins.
/// </summary>
internal static class BetaLineChartFit
{
    public static void Apply(IBetaFittedChart chart, double? fittedXStretch, Action fitToContent)
    {
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(fitToContent);

        // With no fitted stretch given, the current stretch stands. A hand-set stretch is kept
        // even when one is given.
        if (fittedXStretch is { } xFit && !chart.HasManualXStretch)
        {
            chart.XStretch = xFit;
        }

        // The fitted value is recorded after any replacement, so it is the stretch now in use,
        // including a manual one that was kept.
        chart.MarkFitted(chart.XStretch);
        // The content fit runs last, once the horizontal stretch is settled.
        fitToContent();
    }
}
