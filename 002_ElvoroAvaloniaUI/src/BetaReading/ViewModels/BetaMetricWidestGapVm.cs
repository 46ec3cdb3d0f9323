using Elvoro.Core.Analytics.Divergence;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The weakest segment of a compared metric, as the page shows it under the chart.
/// </summary>
public sealed record BetaMetricWidestGapVm(
    int PointIndex,
    CurveDivergenceBand Band,
    string Detail);
