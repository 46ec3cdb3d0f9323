namespace Elvoro.Core.Text;

/// <summary>
/// Outcome of comparing one old line with one new line, where a missing side is null.
/// </summary>
public enum TextLineDiffKind
{
    Unchanged,    // Old == New (pass through)
    Added,        // Null == New
    Removed,      // Old == Null
    Changed       // Old != Null, New != Null, Old != New
}

/// <summary>
/// How closely a prose anchor was found again after the text changed, from an exact match down to
/// lost.
/// </summary>
public enum ProseAnchorTier
{
    Exact,
    Approximate,
    Orphaned
}

/// <summary>
/// The kind of span a track holds; each kind is tracked separately.
/// </summary>
public enum SpanTrackKind
{
    Annotation,
    Comment,
    InlineFormat,
    ParagraphFormat
}

/// <summary>
/// Which end of a span a boundary marks.
/// </summary>
public enum SpanBoundaryKind
{
    Start,
    End
}

/// <summary>
/// What a mapping through a text change did to a position or span.
/// </summary>
public enum MapResultKind
{
    Unchanged,
    Moved,
    Collapsed,
    Straddled
}
