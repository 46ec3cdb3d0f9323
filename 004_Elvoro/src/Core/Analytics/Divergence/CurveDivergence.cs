
namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// Position-by-position difference between two reading curves, for example one lecturer's polished
/// reading against a learner's amateur reading.
///
/// <see cref="Empty"/> is the shape a consumer receives before two curves exist to compare, so there is
/// one empty shape to honour rather than a null to special-case.
/// </summary>
public sealed record CurveDivergence(
    IReadOnlyList<CurveDivergencePoint> Points,
    IReadOnlyList<CurveDivergenceGap> Gaps,
    int ComparablePositionCount,
    double? MeanAbsoluteGapShare,
    double? MeanSignedGapShare,
    CurveScale Scale)
{
    /// <summary>Divergence with no comparable position.</summary>
    public static CurveDivergence Empty { get; } = new(
        Points: Array.Empty<CurveDivergencePoint>(),
        Gaps: Array.Empty<CurveDivergenceGap>(),
        ComparablePositionCount: 0,
        MeanAbsoluteGapShare: null,
        MeanSignedGapShare: null,
        Scale: default);

    /// <summary>True once there is at least one position where both curves can be compared.</summary>
    public bool HasComparison => ComparablePositionCount > 0;

    /// <summary>The first gap in <see cref="Gaps"/>, or <c>null</c> where there is none.</summary>
    public CurveDivergenceGap? WidestGap => Gaps.Count > 0 ? Gaps[0] : null;
}
