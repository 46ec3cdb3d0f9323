using System;

namespace Elvoro.VisualCore.Charts;

/// <summary>
/// A numeric axis scale mapping data values onto [0, 1], where 0 is the axis
/// minimum and 1 is the maximum.
/// </summary>
public sealed class ContinuousScale : IAxisScale
{
    public double Min { get; }
    public double Max { get; }

    public ContinuousScale(double min, double max)
    {
        if (max < min) throw new ArgumentException("max must be greater than or equal to min.", nameof(max));
        Min = min;
        Max = max;
    }

    /// <summary>The axis fraction in [0, 1] of <paramref name="value"/> (clamped).</summary>
    public double ToFraction(double value)
    {
        var range = Max - Min;
        // A zero-width range puts every value at the axis midpoint.
        if (range <= 0) return 0.5;
        return Math.Clamp((value - Min) / range, 0, 1);
    }

    /// <summary>
    /// Continuous values are points, so they have no band width.
    /// </summary>
    public double BandHalfWidthFraction => 0;
}

/// <summary>
/// An ordered category axis: integer category <c>i</c> occupies the center of
/// band <c>(i + 0.5) / Count</c>.
/// </summary>
public sealed class CategoricalScale : IAxisScale
{
    public int Count { get; }

    public CategoricalScale(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count), count, "Category count must not be negative.");
        Count = count;
    }

    /// <summary>The axis fraction of the band center for <paramref name="value"/>, clamped to a valid index.</summary>
    public double ToFraction(double value)
    {
        // An empty axis puts everything at the midpoint, matching the 0.5 band half width below.
        if (Count <= 0) return 0.5;
        // Fractional values are not rounded; 1.5 with Count 4 gives 0.5, halfway between two band
        // centres.
        var clampedIndex = Math.Clamp(value, 0, Count - 1);
        return (clampedIndex + 0.5) / Count;
    }

    /// <summary>
    /// Half the width of one category band in axis fraction; a single category
    /// spans the whole axis.
    /// </summary>
    public double BandHalfWidthFraction => Count > 0 ? 0.5 / Count : 0.5;
}
