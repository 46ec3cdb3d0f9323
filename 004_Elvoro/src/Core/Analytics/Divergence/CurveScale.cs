namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// The scale one curve divergence is measured on: the reference span the gap between two
/// readings of an order is divided by, and nothing else.
/// </summary>
/// <remarks>
/// <para>
/// <b>Span, not distance from zero, is the deliberate choice.</b> Measured against the
/// whole span, a gap reads the same share of the scale in both directions. One divisor for
/// every gap keeps the local edge and the global one commensurable — both are fractions of
/// the same scale. <see cref="IsMeasurable"/> names whether a division by
/// <see cref="Span"/> is possible.
/// </para>
/// </remarks>
public readonly record struct CurveScale(double Minimum, double Maximum)
{
    /// <summary>
    /// The span the gap between two readings is divided by: maximum minus minimum. Not
    /// positive (or NaN, which <see cref="IsMeasurable"/> refuses) when the scale is
    /// degenerate.
    /// </summary>
    public double Span => Maximum - Minimum;

    /// <summary>
    /// True when a gap's share of this scale can be computed at all: both bounds finite and
    /// the span strictly greater than zero. A degenerate scale yields an empty comparison
    /// rather than a divide-by-zero or a NaN.
    /// </summary>
    public bool IsMeasurable => double.IsFinite(Minimum) && double.IsFinite(Maximum) && Span > 0;
}
