/*
 * Pure helpers for pipeline statistics: a moving average and a fixed-width pane summary line.
 */
namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

public static class PipelineStatsMath
{
    /// <summary>
    /// With previous 10, sample 20 and alpha 0.2 the result is 12; a non-positive previous returns
    /// the sample.
    /// </summary>
    public static double Ema(double previous, double sample, double alpha)
        => previous <= 0d ? sample : previous + (alpha * (sample - previous));

    public static string FormatPane(string label, double lastMs, double emaMs, double worstMs, int itemCount, int recipeCount, int effectChannelCount)
        => $"{label,-4} {lastMs,5:0.0}/{emaMs,5:0.0}/{worstMs,5:0.0}ms  items {itemCount,4}  fx {recipeCount,2}/{effectChannelCount,2}";
}
