using System;
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

/// <summary>
/// One tracked range: its identity, the track it belongs to, its offsets and
/// its styling. Start and Length are an offset pair; End is derived.
/// </summary>
public readonly record struct LiveSpan(
    Guid Id,
    SpanTrackKind Track,
    int Start,
    int Length,
    FormatKind? FormatKind,
    string ColorHex,
    int BirthSequence = 0)
{
    /// <summary>
    /// Exclusive end, so adjacent spans share the End of one and the Start of the next without
    /// overlapping.
    /// </summary>
    public int End => Start + Length;
}
