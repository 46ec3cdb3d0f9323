/*
 * The retention page of the beta-reading results. It holds the facts text, the trend chart, an
 * optional callout row and a list of soft-spot rows. HasCallout and HasSoftSpots let the view hide
 * empty sections.
 */
namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

public sealed class BetaRetentionReadingVm : IBetaReadingPage
{
    public const string RetentionKey = "page:retention";

    public string Key => RetentionKey;

    public string Title => "Retention";

    /// <summary>
    /// The count comes from the chart's lines. One line gives "1 group", while 0 gives "0 groups"
    /// and 1200 gives "1,200 groups", with digit grouping following the current culture.
    /// </summary>
    public string Subtitle => Chart.Lines.Count == 1
        ? "1 group"
        : $"{Chart.Lines.Count:N0} groups";

    public BetaRetentionReadingVm(
        string factsText,
        BetaTrendChartViewModel chart,
        BetaRetentionStopRowVm? callout,
        IReadOnlyList<BetaRetentionStopRowVm> softSpots)
    {
        ArgumentNullException.ThrowIfNull(factsText);
        ArgumentNullException.ThrowIfNull(chart);
        ArgumentNullException.ThrowIfNull(softSpots);
        FactsText = factsText;
        Chart = chart;
        Callout = callout;
        SoftSpots = softSpots;
    }

    public string FactsText { get; }

    public BetaTrendChartViewModel Chart { get; }

    public BetaRetentionStopRowVm? Callout { get; }

    public bool HasCallout => Callout is not null;

    public IReadOnlyList<BetaRetentionStopRowVm> SoftSpots { get; }

    public bool HasSoftSpots => SoftSpots.Count > 0;
}
