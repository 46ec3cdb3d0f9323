namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// The tunable parameters of <see cref="CurveDivergenceCalculator"/>: the one naming
/// threshold the pure function takes.
/// </summary>
public sealed record CurveDivergenceOptions
{
    /// <summary>The defaulted option set, as a shared canonical instance.</summary>
    public static CurveDivergenceOptions Default { get; } = new();

    /// <summary>
    /// The smallest <em>absolute</em> gap (a share of the scale) at which a position's gap
    /// is named: the pure function returns every position, and
    /// <see cref="CurveDivergence.NamedGaps"/> is those whose
    /// <see cref="CurveDivergenceGap.AbsoluteGapShare"/> reaches this floor. A consumer
    /// wanting fewer things to look at raises it to
    /// <see cref="CurveDivergenceThresholds.NotableGapFloor"/>. The default is 0.1, a tenth
    /// of the scale, equal to <see cref="CurveDivergenceThresholds.SlightGapFloor"/>.
    /// </summary>
    public double NamedGapFloor { get; init; } = 0.1;
}
