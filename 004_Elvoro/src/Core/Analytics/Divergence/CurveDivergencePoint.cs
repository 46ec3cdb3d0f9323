namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// The two readings at one position of the order, ordered and, where both speak, the gap
/// between them measured on the shared scale.
/// </summary>
public sealed record CurveDivergencePoint(
    int PositionIndex,
    double? IntendedValue,
    double? PerceivedValue,
    double? SignedGapShare,
    CurveDivergenceBand? Band)
{
    /// <summary>
    /// The gap's magnitude, a share of the scale: |perceived − intended| / span. Null on a
    /// position one or both readings did not speak of — an honest hole, never a zero point
    /// of agreement.
    /// </summary>
    public double? AbsoluteGapShare => SignedGapShare is { } signed ? Math.Abs(signed) : null;
}
