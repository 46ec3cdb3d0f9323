/*
 * Declares four divergence bands, Aligned through Wide, valued 0 to 3.
 */
using Elvoro.Core.Analytics.Reading;
using Elvoro.VisualCore.Analytics.Arcs;

namespace Elvoro.Core.Analytics.Divergence;

public enum CurveDivergenceBand
{
    Aligned,
    Slight,
    Notable,
    Wide
}
