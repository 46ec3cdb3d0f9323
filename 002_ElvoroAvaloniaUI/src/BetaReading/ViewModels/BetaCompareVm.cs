/*
 * Holds the compare page's metric charts, coverage rows and orphan places as passed in, and builds
 * a subtitle from the checked group and timeline counts, falling back to the number of coverage
 * rows.
 */
using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// A side-by-side readthrough comparison.
public sealed class BetaCompareVm
{
    /// <summary>
    /// These two counts are used only to build the subtitle.
    /// </summary>
    private readonly int checkedGroupCount;
    private readonly int checkedTimelineCount;

    public BetaCompareVm(
        IReadOnlyList<BetaCompareMetricVm> metricBars,
        IReadOnlyList<BetaCompareCoverageVm> coverage,
        IReadOnlyList<BetaCompareOrphanPlaceVm> orphanPlaces,
        int checkedGroupCount,
        int checkedTimelineCount)
    {
        this.checkedGroupCount = checkedGroupCount;
        this.checkedTimelineCount = checkedTimelineCount;
        MetricBars = metricBars;
        Coverage = coverage;
        OrphanPlaces = orphanPlaces;
    }

    // One sub-chart per metric.
    public IReadOnlyList<BetaCompareMetricVm> MetricBars { get; }

    public IReadOnlyList<BetaCompareCoverageVm> Coverage { get; }

    public IReadOnlyList<BetaCompareOrphanPlaceVm> OrphanPlaces { get; }

    public bool HasOrphanPlaces => OrphanPlaces.Count > 0;
    public bool HasMetricBars => MetricBars.Count > 0;

    public string Subtitle
    {
        get
        {
            // Both counts must be positive to take this branch; for example, 1 group and 3
            // timelines gives "1 group · 3 timelines".
            if (checkedGroupCount > 0 && checkedTimelineCount > 0)
            {
                return $"{checkedGroupCount:N0} group{(checkedGroupCount == 1 ? "" : "s")} · " +
                       $"{checkedTimelineCount:N0} timeline{(checkedTimelineCount == 1 ? "" : "s")}";
            }
            // Otherwise the subtitle counts the coverage rows, and with no rows it reads "Nothing
            // to compare".
            return Coverage.Count > 0
                ? $"{Coverage.Count:N0} group{(Coverage.Count == 1 ? "" : "s")}"
                : "Nothing to compare";
        }
    }
}
