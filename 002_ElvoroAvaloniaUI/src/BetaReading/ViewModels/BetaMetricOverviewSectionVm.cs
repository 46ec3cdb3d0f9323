using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// One scope's rows on the metrics overview.
public sealed record BetaMetricOverviewSectionVm(
    string ScopeLabel,
    IReadOnlyList<BetaMetricOverviewRowVm> MetricRows)
{
    /// <summary>
    /// True only when the list is non-empty; a null list throws here rather than reading as empty.
    /// </summary>
    public bool HasMetricRows => MetricRows.Count > 0;
}
