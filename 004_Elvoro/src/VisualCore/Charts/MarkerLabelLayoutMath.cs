/*
 * Fits a label of a given width inside a plot's horizontal range after checking that every input
 * is finite and that width and inset are non-negative. Clamp shrinks the label to the room left
 * after insets and pulls its center inward; the placement it returns always has Row 0.
 */
namespace Elvoro.VisualCore.Charts;

/// <summary>A legible horizontal slot for an independently rendered marker label.</summary>
public readonly record struct MarkerLabelPlacement(
    double Center,
    int Row,
    double MaximumWidth);

/// <summary>Pure geometry for dense marker-label presentation.</summary>
public static class MarkerLabelLayoutMath
{
    /// <summary>Clamps a desired label center inside the plot and returns its feasible width.</summary>
    public static MarkerLabelPlacement Clamp(
        double center,
        double width,
        double plotLeft,
        double plotRight,
        double edgeInset)
    {
        Validate(center, nameof(center));
        ValidateNonNegative(width, nameof(width));
        Validate(plotLeft, nameof(plotLeft));
        Validate(plotRight, nameof(plotRight));
        ValidateNonNegative(edgeInset, nameof(edgeInset));
        if (plotRight < plotLeft)
            throw new ArgumentOutOfRangeException(nameof(plotRight));

        double plotWidth = plotRight - plotLeft;
        // Inset is capped at half the plot width so left never passes right; a plot 6 wide with
        // inset 5 uses inset 3.
        double inset = Math.Min(edgeInset, plotWidth / 2.0);
        double left = plotLeft + inset;
        double right = plotRight - inset;
        double available = Math.Max(0.0, right - left);
        // Since the width never exceeds available, left + halfWidth never exceeds right -
        // halfWidth and the clamp range below stays ordered.
        double resolvedWidth = Math.Min(width, available);
        double halfWidth = resolvedWidth / 2.0;
        // With plot 0..100, inset 4, width 30 and center 95, bounds are 4..96 and the center
        // clamps to 81; with no room the label sits at the plot midpoint with width 0.
        double resolvedCenter = available <= 0
            ? (plotLeft + plotRight) / 2.0
            : Math.Clamp(center, left + halfWidth, right - halfWidth);
        return new MarkerLabelPlacement(resolvedCenter, 0, resolvedWidth);
    }

    private static void Validate(double value, string parameterName)
    {
        // Rejects NaN and both infinities.
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(parameterName);
    }

    private static void ValidateNonNegative(double value, string parameterName)
    {
        Validate(value, parameterName);
        if (value < 0)
            throw new ArgumentOutOfRangeException(parameterName);
    }
}
