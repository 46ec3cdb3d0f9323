namespace Elvoro.Core.Text;

/// <summary>The offsets of a tracked range and the edit contract it owns.</summary>
public readonly record struct SpanShape(int Start, int Length, SpanEdgeRule Rule)
{
    /// <summary>
    /// Exclusive end, so a span of length 0 has End equal to Start.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>The edit contract a tracked range owns.</summary>
public enum SpanEdgeRule
{
    /// <summary>
    /// A delimited reference (link, footnote): text inserted AT either edge
    /// stays outside it, and a range that an edit leaves HOLLOW
    /// (Length &lt;= 0) collapses.
    /// </summary>
    LinkStyle,

    /// <summary>
    /// Inline formatting (bold, italic, code): text inserted at the start
    /// stays outside, text inserted at the end extends it, and a hollowed
    /// range collapses.
    /// </summary>
    InlineFormat,

    /// <summary>
    /// The empty-paragraph marker: its start does not move for text inserted
    /// at the position, its end moves past it, and a hollowed marker is kept.
    /// </summary>
    EmptyParagraphMarker,

    /// <summary>
    /// A document block's edges: text inserted AT either edge stays outside
    /// it, and a hollowed block is kept rather than collapsed.
    /// </summary>
    ParagraphFormat,
}
