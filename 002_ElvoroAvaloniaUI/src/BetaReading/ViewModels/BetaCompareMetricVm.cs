using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// A sub-chart for one metric on the Beta Reading compare page.
public sealed record BetaCompareMetricVm(
    string MetricName,
    string ScaleText,
    IReadOnlyList<BetaCompareMetricBarVm> Bars);
