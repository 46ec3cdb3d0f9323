namespace Elvoro.Core.Text;

/// <summary>
/// One edit, as a single replacement at Offset. RemovedLength 0 is a pure
/// insertion, InsertedLength 0 a pure deletion, both nonzero a replacement.
/// When RemovalDeletesEdges is false, an edge strictly inside the removed
/// range is moved to Offset instead of being reported as cut through.
/// </summary>
public readonly record struct DocumentChange(
    int Offset,
    int RemovedLength,
    int InsertedLength,
    bool RemovalDeletesEdges = true)
{
    /// <summary>
    /// Exclusive end of the removed range; equals Offset for a pure insertion, so an edge at Offset
    /// is then both at the start and at the end of the removal.
    /// </summary>
    public int RemovalEnd => Offset + RemovedLength;
}

/// <summary>
/// What a span's edges did across one DocumentChange. Unchanged and Moved
/// carry the recomputed start and length; Collapsed and Straddled carry none.
/// </summary>
public readonly record struct MapResult
{
    public MapResultKind Kind { get; }

    /// <summary>Recomputed start. Meaningful for Unchanged and Moved.</summary>
    public int NewStart { get; }

    /// <summary>Recomputed length. Meaningful for Unchanged and Moved.</summary>
    public int NewLength { get; }

    /// <summary>
    /// Private so that every result comes from the four factories, which keep Kind and the offsets
    /// consistent.
    /// </summary>
    private MapResult(MapResultKind kind, int newStart, int newLength)
    {
        Kind = kind;
        NewStart = newStart;
        NewLength = newLength;
    }

    public static MapResult Unchanged(int start, int length) => new(MapResultKind.Unchanged, start, length);
    public static MapResult Moved(int newStart, int newLength) => new(MapResultKind.Moved, newStart, newLength);
    /// <summary>
    /// Collapsed and Straddled carry zero start and length, so callers must check Kind or IsLive
    /// before reading NewStart or NewLength.
    /// </summary>
    public static readonly MapResult Collapsed = new(MapResultKind.Collapsed, 0, 0);
    public static readonly MapResult Straddled = new(MapResultKind.Straddled, 0, 0);

    /// <summary>True for a span that survived the edit in place or moved.</summary>
    public bool IsLive => Kind is MapResultKind.Unchanged or MapResultKind.Moved;
}
