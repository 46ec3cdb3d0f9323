namespace Elvoro.Core.Analytics.Divergence;

/// <summary>
/// The band floors <see cref="CurveDivergenceCalculator"/> reads a gap's share against,
/// parallel to the reading graph's <c>ReadingSignificanceThresholds</c>: a bare static
/// class, each floor a named constant.
/// </summary>
/// <remarks>
/// <para>
/// The bands group the same <em>absolute</em> gap, so a band is defined on the absolute
/// share <see cref="CurveDivergencePoint.AbsoluteGapShare"/>, never on the signed share.
/// </para>
/// <para>
/// Three cut points: below a slight gap the two curves read as the same curve — alignment —
/// and from there slight, notable and much-wider gaps are named apart. The floors are 0.1,
/// 0.2 and 0.35 of the scale.
/// </para>
/// </remarks>
public static class CurveDivergenceThresholds
{
    /// <summary>
    /// The floor of a <em>slight</em> gap: below it the two readings are aligned.
    /// </summary>
    public const double SlightGapFloor = 0.1;

    /// <summary>
    /// The floor of a <em>notable</em> gap, the moderate band.
    /// </summary>
    public const double NotableGapFloor = 0.2;

    /// <summary>
    /// The floor of a <em>much-wider</em> gap, the top band: the third and last cut.
    /// </summary>
    public const double WideGapFloor = 0.35;

    /// <summary>
    /// The band a gap's absolute share of the scale falls in. Aligned below the slight
    /// floor; each floor value itself belongs to the band it starts.
    /// </summary>
    public static CurveDivergenceBand Band(double absoluteGapShare) =>
        absoluteGapShare >= WideGapFloor
            ? CurveDivergenceBand.Wide
            : absoluteGapShare >= NotableGapFloor
                ? CurveDivergenceBand.Notable
                : absoluteGapShare >= SlightGapFloor
                    ? CurveDivergenceBand.Slight
                    : CurveDivergenceBand.Aligned;
}
