using Avalonia.Media;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.Core.Analytics.Divergence;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>How divergence bands read and are coloured on the beta page's chart.</summary>
public static class BetaMetricDivergenceBandDisplay
{
    /// <summary>The words under the chart, in the product's own bands vocabulary.</summary>
    public static string Label(CurveDivergenceBand band) => band switch
    {
        CurveDivergenceBand.Slight => "Slight gap",
        CurveDivergenceBand.Notable => "Notable gap",
        CurveDivergenceBand.Wide => "Wide gap",
        _ => "In step",
    };

    /// <summary>
    /// The wash drawn beneath the two lines.
    /// <para>
    /// Caution for a slight or notable gap, negative for a wide one, and strengthening with
    /// the gap.
    /// </para>
    /// <para>
    /// <see cref="CurveDivergenceBand.Aligned"/> is drawn almost bare rather than omitted, so an
    /// in-step point still reads as an observed point instead of a gap in the canvas.
    /// </para>
    /// </summary>
    public static Color MarkerColor(CurveDivergenceBand band) => WithAlpha(
        band is CurveDivergenceBand.Slight or CurveDivergenceBand.Notable ? AnalyticsPalette.Caution()
            : band is CurveDivergenceBand.Wide ? AnalyticsPalette.Negative()
            : AnalyticsPalette.Neutral(),
        MarkerAlpha(band));

    /// <summary>The wash's opacity for each band.</summary>
    public static byte MarkerAlpha(CurveDivergenceBand band) => band switch
    {
        CurveDivergenceBand.Slight => 46,
        CurveDivergenceBand.Notable => 78,
        CurveDivergenceBand.Wide => 116,
        _ => 20,
    };

    /// <summary>
    /// Keeps the palette colour's RGB and replaces its alpha entirely, so any opacity the palette
    /// colour had is discarded.
    /// </summary>
    private static Color WithAlpha(Color color, byte alpha) =>
        Color.FromArgb(alpha, color.R, color.G, color.B);
}
