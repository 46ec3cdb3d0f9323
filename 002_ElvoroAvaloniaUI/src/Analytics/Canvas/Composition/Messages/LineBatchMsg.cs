using System.Collections.Generic;

namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// Message object describing a <c>linesBatch</c> draw. Bare geometry renders a
/// small dot at each data point (the analytics canvas dropped sampled markers);
/// when <paramref name="Mark"/> is set the series renders as a polyline plus a
/// symbol at EVERY data point (StR's Line.Mark). The data contract stays in
/// data, not in DataRef texture blobs or a second render path.
/// </summary>
/// <param name="Series">Series to render; empty batches render nothing.</param>
/// <param name="Mark">Per-point symbol; null (default) keeps the dots-only look.</param>
/// <param name="YDomain">Value-axis domain: explicit resolved min..max with the renderer's 5% headroom inset, or Unspecified to derive one from the data. endBalanced forces a ZERO BASELINE for Unspecified domains: non-negative vizzes anchor y=0 (line bottom = zero, count floors land on their real zero level) and vizzes that DO carry negative values widen to the symmetric ±max so the baseline sits at the true mid height with +max at top and -max at bottom instead of being cut off at the low extreme.</param>
/// <param name="AnnotationStyle">Per-point number row; All is the single-series look, RisingFalling colours only up/down points (StR's risingFalling), None disables it, and CalloutChips supplies exact per-category glanceMeta wording.</param>
/// <param name="VerticalMarkers">Light vertical reference lines drawn UNDER the curve, each with its own label (StR's Line.VerticalMarkers).</param>
/// <param name="ExtraYRangeValues">Optional glance-derived values included in the Y-domain, for example per-index sample maxima when many categories share one plot.</param>
/// <param name="XAxisGroups">Category-axis group ticks spanning several plotted categories, for example time-period buckets.</param>
/// <param name="XAxisLabels">Centered category-axis labels, for example one label per date.</param>
/// <param name="ShowGridLines">Horizontal gridlines through the plot body.</param>
/// <param name="ShowValueAxis">Value tick labels and unit labels at gridline positions.</param>
/// <param name="SummaryLabel">Single value-axis label, for example "Avg. over 12 weeks".</param>
/// <param name="PeakToTop">Scale linear series so the highest data point reaches the top of the plot range; custom Y ranges use their declared max as that top.</param>
/// <param name="IntegerValueUnits">Tick values and wording are integers; fractional interpolation inflated count axes with impossible labels like 4.7 people.</param>
/// <param name="ShowXAxisLabels">Draw per-category x labels below the axis. Off on charts whose axis carries dates, which legends already show; date-free charts keep them.</param>
/// <param name="SeriesGapBand">Overlay range placing a background band across the given category-index interval (SparkChart's galleryCategoricalGapBand): inclusive [FromIndex..ToIndex] indices into the longest series; the band sits behind the curves with closed open/close seams at both edges so it reads as intentional.</param>
public sealed record LineBatchMsg(
    IReadOnlyList<LineSeriesSpec> Series,
    LineMark Mark,
    LineYDomain YDomain,
    LineAnnotation AnnotationStyle,
    double LineThickness,
    double MarkerRadius,
    bool MarkerStroke,
    IReadOnlyList<LineVerticalMarker>? VerticalMarkers = null,
    IReadOnlyList<LineCalloutChipSpec>? CalloutChips = null,
    IReadOnlyList<double>? ExtraYRangeValues = null,
    string? OverlayLabel = null,
    double XStretch = 1d, IReadOnlyList<LineXAxisSpanSpec>? XAxisGroups = null, IReadOnlyList<LineXAxisLabelSpec>? XAxisLabels = null, bool ShowGridLines = true, bool ShowValueAxis = true, string? SummaryLabel = null, bool PeakToTop = false, bool PrimarySeriesAboveMarkers = false, string? ValueAxisSuffix = null, LineSeriesGapBandSpec? SeriesGapBand = null, bool IntegerValueUnits = false, bool ShowXAxisLabels = true);
