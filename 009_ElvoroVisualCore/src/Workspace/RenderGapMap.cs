using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Workspace;

/// <summary>
/// Model-index ↔ pixel conversions against an in-workspace gap table presented
/// as prefix sums. Turns an O(n) visibility scan into an
/// index-count → gap-sum → pixel O(log n) for the pixel and viewport
/// directions.
///
/// <para>The boundary at every model index is</para>
/// <code>pixel = index × PixelPerIndex + Σ gap[0, index)</code>
///
/// <para>so every conversion below is one division over a single
/// monotonic prefix-sum.</para>
///
/// <para>An <em>anchor</em> is a model index owning a gap. The caller
/// supplies the width of the gap at every anchor.</para>
/// </summary>
public sealed class RenderGapMap
{
    // Sorted ascending; anchors are unique.
    private readonly int[] _anchors;

    // _cumulative[k] == Σ gap[a_0 .. a_{k-1}]; length _anchors.Length + 1, with
    // _cumulative[k + 1] - _cumulative[k] being the gap at _anchors[k]. It is
    // monotonic along the index → pixel direction, which the log-time pixel
    // →index search relies on.
    private readonly long[] _cumulative;

    private readonly int _pixelPerIndex;

    /// <summary>
    /// Private so every instance comes from Build, which keeps the anchors sorted and the prefix
    /// table one entry longer.
    /// </summary>
    private RenderGapMap(int[] anchors, long[] cumulative, int pixelPerIndex)
    {
        _anchors = anchors;
        _cumulative = cumulative;
        _pixelPerIndex = pixelPerIndex;
    }

    /// <summary>
    /// Build the table from assigned or requested anchor widths.
    /// </summary>
    public static RenderGapMap Build(
        IReadOnlyDictionary<int, int> anchorWidths,
        int pixelPerIndex)
    {
        var anchors = new int[anchorWidths.Count];
        var kept = 0;
        foreach (var anchor in anchorWidths.Keys)
        {
            anchors[kept++] = anchor;
        }

        // Dictionary key order is unspecified, and every binary search below needs the anchors in
        // ascending order.
        Array.Sort(anchors);

        // cumulative[0] stays 0, so an index before every anchor adds no gap and an empty map
        // reduces to index × pixelPerIndex.
        var cumulative = new long[anchors.Length + 1];
        for (var k = 0; k < anchors.Length; k++)
        {
            // Widths are read in sorted order, so each step is the gap at anchors[k]. A negative
            // width would break the monotonic prefix that the pixel search relies on.
            cumulative[k + 1] = cumulative[k] + anchorWidths[anchors[k]];
        }

        return new RenderGapMap(anchors, cumulative, pixelPerIndex);
    }

    /// <summary>
    /// Presented pixel of index <paramref name="index"/>'s <b>leftmost</b>
    /// boundary, past any gap at <paramref name="index"/>.
    /// </summary>
    public int LeftPx(int index)
        => index * _pixelPerIndex + (int)GapSum(CountAtMost(index));

    /// <summary>
    /// Presented pixel where the gap at <paramref name="index"/> begins — the
    /// preceding panel's right edge. Uses the exclusive prefix sum,
    /// so a gap <i>at</i> <paramref name="index"/> is excluded while every
    /// anchor at a smaller index is included.
    /// </summary>
    public int RightExclusivePx(int index)
        => index * _pixelPerIndex + (int)GapSum(CountBelow(index));

    /// <summary>
    /// Inclusive counterpart of <see cref="RightExclusivePx"/>: one pixel
    /// left of it.
    /// </summary>
    public int RightInclusivePx(int endIndex) => RightExclusivePx(endIndex) - 1;

    /// <summary>
    /// Model index owning pixel <paramref name="px"/> — the inverse of
    /// <see cref="LeftPx"/> / <see cref="RightExclusivePx"/>. A pixel inside
    /// a gap belongs to the anchor owning that gap; at an equal pixel (one
    /// index's right edge and the next index's left meet there) the later
    /// index wins, matching <c>floor(px / PixelPerIndex)</c> over an ungapped
    /// canvas. One binary search over the anchor boundaries; everything
    /// between two anchors is a division.
    /// </summary>
    public int PixelToIndex(int px)
    {
        // Every pixel at or left of the origin maps to index 0.
        if (px <= 0)
            return 0;

        // Find the first anchor whose leftmost boundary lies right of px;
        // every anchor before it owns px or sits left of it.
        var lo = 0;
        var hi = _anchors.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            // This is LeftPx(_anchors[mid]), computed in long. The <= test sends a pixel that
            // equals an anchor's left edge to the later side.
            var boundary = (long)_anchors[mid] * _pixelPerIndex + _cumulative[mid + 1];
            if (boundary <= px)
                lo = mid + 1;
            else
                hi = mid;
        }

        // If px lies in the gap of the first anchor past it, that anchor
        // owns px.
        var candidate = lo;
        if (candidate < _anchors.Length)
        {
            // This is the candidate's gap start, RightExclusivePx. With pixelPerIndex 100 and a 30
            // px gap at 2, pixels 200..229 return 2, 230 reaches the division and also gives 2,
            // and 199 gives 1.
            var boundary = (long)_anchors[candidate] * _pixelPerIndex
                         + _cumulative[candidate];
            if (px >= boundary)
                return _anchors[candidate];
        }

        // px lies within an index's own pixels. Every anchor before the
        // candidate is at or left of px, so index = floor.
        return (int)((px - _cumulative[candidate]) / _pixelPerIndex);
    }

    /// <summary>
    /// Width of the gap at <paramref name="anchor"/>, else 0.
    /// </summary>
    public int GapAt(int anchor)
    {
        var at = Array.BinarySearch(_anchors, anchor);
        // A negative BinarySearch result means no anchor, so there is no gap.
        return at < 0 ? 0 : (int)(_cumulative[at + 1] - _cumulative[at]);
    }

    /// <summary>
    /// Horizontal center of the gap at <paramref name="anchor"/>: midway
    /// between the preceding panel's right edge and the anchor panel's left
    /// edge.
    /// </summary>
    public double GapCenterPx(int anchor)
        => (RightExclusivePx(anchor) + LeftPx(anchor)) / 2.0;

    /// <summary>
    /// Physical center for a reason-gap endpoint: the gap's start plus half
    /// the reason-gap width for <paramref name="outgoingConnectorCount"/>.
    /// </summary>
    public double ReasonCardCenterPx(int anchor, int outgoingConnectorCount)
        => (RightExclusivePx(anchor) + WorkspaceGeometry.ReasonGapWidthFor(outgoingConnectorCount) / 2.0);

    /// <summary>Σ gap over the <paramref name="anchorCount"/> smallest anchors.</summary>
    private long GapSum(int anchorCount) => _cumulative[anchorCount];

    /// <summary>Number of anchors at or below <paramref name="index"/> — the
    /// <c>Σ gap[0, index]</c> prefix.</summary>
    private int CountAtMost(int index)
    {
        var lo = 0;
        var hi = _anchors.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            // The <= makes this an upper bound: for anchors {2, 5} and index 5 this gives 2, while
            // CountBelow gives 1.
            if (_anchors[mid] <= index)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }

    /// <summary>Number of anchors strictly below <paramref name="index"/> — the
    /// <c>Σ gap[0, index)</c> prefix.</summary>
    private int CountBelow(int index)
    {
        var lo = 0;
        var hi = _anchors.Length;
        while (lo < hi)
        {
            var mid = (lo + hi) >> 1;
            // The strict < leaves a gap at the index itself out of the count.
            if (_anchors[mid] < index)
                lo = mid + 1;
            else
                hi = mid;
        }
        return lo;
    }
}
