namespace Elvoro.Core.Graph;

/// <summary>
/// One focus as lane packing sees it: the span it occupies and, when known, the lane it sits in
/// now (-1 when not given).
/// </summary>
public readonly record struct FocusLaneInterval(Guid ItemId, int Start, int Length, int LaneIndex = -1)
{
    /// <summary>
    /// Exclusive end.
    /// </summary>
    public int End => Start + Length;
}
