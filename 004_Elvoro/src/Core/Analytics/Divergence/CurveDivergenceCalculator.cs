namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// Measures the gap between two readings of the same order as a share of that order's own
/// scale: how far the perceived curve runs from the intended one, at each position, as a
/// fraction of the span the two are measured on.
/// </summary>
/// <remarks>
/// <para>
/// A pure static function: no database, no model types, only the number series and the
/// scale. Every verb above it shares this one measure and re-implements none of it. Two
/// <em>readings</em> are the two series.
/// </para>
/// <para>
/// <b>The measure.</b> G = |P − I| / S, where P and I are the two readings at the position
/// and S the scale's span. S is the <em>whole</em> span, not the distance from the zero
/// anchor, so the gap's magnitude never depends on which way out a score lies.
/// </para>
/// </remarks>
public static class CurveDivergenceCalculator
{
    /// <summary>
    /// Measures the gap between two readings of one order, position by position.
    /// </summary>
    /// <param name="intended">
    /// The first reading, by representation position: one entry per rendered position, a
    /// null where the reading's value locator named no number.
    /// </param>
    /// <param name="perceived">
    /// The second reading, positions aligned with <paramref name="intended"/>, nulls
    /// allowed for the same reason.
    /// </param>
    /// <param name="scale">
    /// The scale both readings are measured on, carried once: the measure is meaningless
    /// without its span.
    /// </param>
    /// <param name="options">The naming floor.</param>
    /// <returns>
    /// The comparison: its points, its named gaps worst-first, how many positions were
    /// comparable, the mean absolute and mean signed gaps (null when nothing compared,
    /// never a divide-by-zero), and the scale carried through.
    /// </returns>
    /// <exception cref="ArgumentNullException">
    /// Either series or the options is null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The two series are not the same length: two readings of one order have one shared
    /// rendered representation, and an alignment that slips is a caller bug to surface.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// A value is not finite, the naming floor is not finite or is negative.
    /// </exception>
    public static CurveDivergence Compute(
        IReadOnlyList<double?> intended,
        IReadOnlyList<double?> perceived,
        CurveScale scale,
        CurveDivergenceOptions options)
    {
        ArgumentNullException.ThrowIfNull(intended);
        ArgumentNullException.ThrowIfNull(perceived);
        ArgumentNullException.ThrowIfNull(options);

        // Length is checked before the values are read, so a slipped alignment surfaces as this
        // error rather than an index fault partway through the loop.
        if (intended.Count != perceived.Count)
        {
            throw new ArgumentException(
                $"Two readings of one order must be the same length (got {intended.Count} and {perceived.Count}).",
                nameof(perceived));
        }

        // Checked before the empty and unmeasurable returns, so a bad floor is refused even when
        // there would be nothing to compare.
        if (!double.IsFinite(options.NamedGapFloor) || options.NamedGapFloor < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options), options.NamedGapFloor,
                "The naming floor must be a finite, non-negative share.");
        }

        // No scale, nothing to divide by: the caller gets an honest empty comparison
        // rather than NaN shares. The empty sequence also lands here.
        if (intended.Count == 0 || !scale.IsMeasurable)
        {
            return CurveDivergence.Empty;
        }

        var points = new CurveDivergencePoint[intended.Count];
        var gaps = new List<CurveDivergenceGap>();
        var comparableCount = 0;
        var sumAbsoluteGap = 0.0;
        var sumSignedGap = 0.0;

        for (var position = 0; position < intended.Count; position++)
        {
            // NaN and infinity would slip the band thresholds and then surface as NaN
            // gaps. Refused loudly; a missing number is null, not a magic float.
            var i = Finite(intended[position], nameof(intended));
            var p = Finite(perceived[position], nameof(perceived));

            // A hole counts toward neither mean, so the means average only over comparable
            // positions; with none at all they stay null below.
            if (i is null || p is null)
            {
                // One reading speaks and its counterpart does not here: an honest hole,
                // still part of the line, not a zero point of agreement.
                points[position] = new CurveDivergencePoint(position, i, p, null, null);
                continue;
            }

            // Dividing by the whole span means the same raw gap gives the same share wherever on
            // the scale it lies, e.g. P = 3, I = 1 on a scale of −5..5 gives 2 / 10 = 0.2, a
            // Notable gap; on 0..4 it gives 0.5, a Wide one.
            var signedShare = (p.Value - i.Value) / scale.Span;
            var magnitude = Math.Abs(signedShare);
            // The band is read from the magnitude, never the signed share; otherwise every gap
            // with the perceived value below the intended one would fall to Aligned.
            var band = CurveDivergenceThresholds.Band(magnitude);

            points[position] = new CurveDivergencePoint(position, i.Value, p.Value, signedShare, band);
            comparableCount++;
            sumAbsoluteGap += magnitude;
            sumSignedGap += signedShare;

            // The floor compares the absolute share, so a perceived curve running below the
            // intended one is named as readily as one running above. A floor of zero names every
            // comparable position.
            if (magnitude >= options.NamedGapFloor)
            {
                gaps.Add(new CurveDivergenceGap(position, i.Value, p.Value, signedShare, band));
            }
        }

        // The ranking is stable on ties of both share and position, though positions are unique
        // here, so the order is fully determined.
        var rankedGaps = Rank(gaps);

        // The signed mean can sit near zero while the absolute mean is large, when gaps above and
        // below cancel out; both are carried so a consumer can tell those apart.
        return new CurveDivergence(
            points,
            rankedGaps,
            comparableCount,
            MeanAbsoluteGapShare: comparableCount is 0 ? null : sumAbsoluteGap / comparableCount,
            MeanSignedGapShare: comparableCount is 0 ? null : sumSignedGap / comparableCount,
            Scale: scale);
    }

    // Worst first: the largest absolute share, then the earlier position for a tie.
    private static IReadOnlyList<CurveDivergenceGap> Rank(List<CurveDivergenceGap> gaps) =>
        gaps
            .OrderByDescending(gap => gap.AbsoluteGapShare)
            .ThenBy(gap => gap.PositionIndex)
            .ToList();

    // A double? with no value reads as null; a non-finite double is refused, never null.
    private static double? Finite(double? value, string parameterName)
    {
        if (value is not { } number)
        {
            return null;
        }

        // Each value is validated only when its position is reached, so a non-finite value throws
        // after earlier positions have already been measured; nothing partial is returned.
        if (!double.IsFinite(number))
        {
            throw new ArgumentOutOfRangeException(parameterName, number,
                "Scores must be finite numbers.");
        }

        return number;
    }
}
