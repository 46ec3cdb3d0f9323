/*
 * Computes the smallest stretch factor for bars in a category band: the bar width ratio plus the
 * required gap taken as a fraction of the band width.
 */
namespace Elvoro.VisualCore.Charts;

public static class BarSpacingMath
{
    public static double MinimumStretch(
        double categoryBandWidth,
        double barWidthRatio,
        double minimumGap)
    {
        if (!double.IsFinite(categoryBandWidth) || categoryBandWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(categoryBandWidth));
        if (!double.IsFinite(barWidthRatio) || barWidthRatio < 0)
            throw new ArgumentOutOfRangeException(nameof(barWidthRatio));
        if (!double.IsFinite(minimumGap) || minimumGap < 0)
            throw new ArgumentOutOfRangeException(nameof(minimumGap));

        // For example, ratio 0.8, gap 10 and band 50 give 0.8 + 10/50 = 1.0.
        return barWidthRatio + minimumGap / categoryBandWidth;
    }
}
