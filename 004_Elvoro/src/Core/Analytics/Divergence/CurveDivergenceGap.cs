namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// One position whose gap reached the named floor — the atom the flag names, parallel to
/// the reading graph's named significant drop. Only comparable positions qualify: a hole
/// is not a gap.
/// </summary>
public sealed record CurveDivergenceGap(
    int PositionIndex,
    double IntendedValue,
    double PerceivedValue,
    double SignedGapShare,
    CurveDivergenceBand Band)
{
    /// <summary>
    /// The gap's absolute share of the scale — the ranking key, with the position breaking
    /// ties.
    /// </summary>
    public double AbsoluteGapShare => Math.Abs(SignedGapShare);

    /// <summary>True when the perceived reading sits above the intended one here.</summary>
    public bool PerceivedHigher => SignedGapShare > 0;
}
