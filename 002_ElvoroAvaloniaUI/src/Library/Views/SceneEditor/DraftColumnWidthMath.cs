using System;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor;

/// <summary>
/// Pure width arithmetic for the Append Draft Editor's column layout: the
/// ceiling a pane may grow to, and the clamp applied to its current width
/// when that ceiling changes.
/// </summary>
public static class DraftColumnWidthMath
{
    /// <summary>
    /// The pane's ceiling: whatever the viewport leaves after reserving the
    /// grip track, never below <paramref name="min"/>, optionally capped at
    /// an inherent ceiling.
    /// </summary>
    public static double ComputeMax(
        double availableWidth, double gripReserve, double min, double? ceiling = null)
    {
        var raw = availableWidth - gripReserve;
        // A viewport narrower than the reserve gives a negative raw width; min keeps the pane
        // usable then.
        var floored = Math.Max(min, raw);
        // The ceiling wins over min: with available 500, reserve 40, min 200 and ceiling 150,
        // floored is 460 but the result is 150.
        return ceiling.HasValue ? Math.Min(floored, ceiling.Value) : floored;
    }

    /// <summary>
    /// Returns <paramref name="max"/> when <paramref name="currentValue"/>
    /// exceeds it, otherwise <see cref="double.PositiveInfinity"/>.
    /// </summary>
    public static double ClampOrInfinite(double currentValue, double max)
        => currentValue > max ? max : double.PositiveInfinity;
}
