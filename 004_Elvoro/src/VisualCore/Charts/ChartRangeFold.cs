/*
 * Builds a value-axis domain from data with the zero line fixed at 0. It spans either 0 up to the
 * largest value, or the smallest to the largest value with 0 always included.
 */
namespace Elvoro.VisualCore.Charts;

public static class ChartRangeFold
{
    public static AxisDomain ZeroToMax(IReadOnlyList<double> values)
    {
        var max = 0.0;
        for (var i = 0; i < values.Count; i++)
        {
            if (values[i] > max)
                max = values[i];
        }

        // Empty, all-zero or all-negative input falls back to 0..1, so Range stays positive.
        if (max <= 0.0)
            max = 1.0;

        return new AxisDomain(0.0, max, ZeroLine: 0.0);
    }

    public static AxisDomain SymmetricAroundZero(IReadOnlyList<double> values)
    {
        var min = 0.0;
        var max = 0.0;
        for (var i = 0; i < values.Count; i++)
        {
            var v = values[i];
            if (v < min)
                min = v;
            if (v > max)
                max = v;
        }

        // Only empty or all-zero input reaches this case, and it falls back to 0..1.
        if (min == 0.0 && max == 0.0)
            max = 1.0;

        return new AxisDomain(min, max, ZeroLine: 0.0);
    }

    public readonly record struct AxisDomain(
        double Min,
        double Max,
        double? ZeroLine)
    {
        public double Range => Max - Min;
    }
}
