using System;

namespace Elvoro.Core.Text;

/// <summary>
/// Maps a tracked span's edges across one DocumentChange. Each edge is placed
/// before, at the start of, inside, at the end of, or after the edit; the
/// span's SpanEdgeRule decides how an edge at an insertion point moves and
/// whether a span left with no length collapses.
/// </summary>
public static class SpanEditMath
{
    /// <summary>
    /// Span edges are mapped independently, so start and end may move by different amounts.
    /// </summary>
    public static MapResult Map(SpanShape span, DocumentChange change)
    {
        (bool moveStartAfterInsertionAtTie, bool moveEndAfterInsertionAtTie, bool collapseIfHollowed) =
            EdgeRule(span.Rule);
        (int start, bool startStraddled) = MapEdge(span.Start, change, moveStartAfterInsertionAtTie);
        (int end, bool endStraddled) = MapEdge(span.End, change, moveEndAfterInsertionAtTie);
        // One cut edge makes the whole span straddled, even if the other edge mapped cleanly.
        if (startStraddled || endStraddled)
            return MapResult.Straddled;
        int length = Math.Max(end - start, 0);
        // A span left with zero or negative length is still returned as Moved when its rule keeps
        // hollowed spans, so callers may see Length 0.
        if (length <= 0 && collapseIfHollowed)
            return MapResult.Collapsed;
        return start == span.Start && length == span.Length
            ? MapResult.Unchanged(start, length)
            : MapResult.Moved(start, length);
    }

    private static (int Position, bool Straddled) MapEdge(
        int position, DocumentChange change, bool movesAfterInsertionOnTie)
    {
        int offset = change.Offset;
        int removalEnd = change.RemovalEnd;
        if (change.RemovedLength == 0)
        {
            if (position < offset)
                return (position, false);
            if (position > offset)
                return (position + change.InsertedLength, false);
            // At a pure insertion an edge on the insertion point goes by the rule: inserting 3 at
            // 10 leaves an edge at 10 where it is, or moves it to 13.
            return (movesAfterInsertionOnTie ? offset + change.InsertedLength : offset, false);
        }
        if (position < offset)
            return (position, false);
        // Past the removal an edge shifts by the net change: removing 4 and inserting 1 at 10
        // moves 20 to 17.
        if (position > removalEnd)
            return (position + change.InsertedLength - change.RemovedLength, false);
        // An edge at either end of a removal is never straddled: the start edge stays at Offset
        // and the end edge lands just after the inserted text.
        if (position == offset)
            return (offset, false);
        if (position == removalEnd)
            return (offset + change.InsertedLength, false);
        // Only reachable for edges strictly inside the removed interval.
        return change.RemovalDeletesEdges ? (0, true) : (offset, false);
    }

    /// <summary>
    /// Throws for any value not listed, so a new SpanEdgeRule member needs a row here before it can
    /// be mapped.
    /// </summary>
    private static (bool MoveStartAfterInsertionAtTie, bool MoveEndAfterInsertionAtTie, bool CollapseIfHollowed)
        EdgeRule(SpanEdgeRule rule) => rule switch
    {
        SpanEdgeRule.LinkStyle => (true, false, true),
        SpanEdgeRule.InlineFormat => (true, true, true),
        SpanEdgeRule.EmptyParagraphMarker => (false, true, false),
        SpanEdgeRule.ParagraphFormat => (true, false, false),
        _ => throw new ArgumentOutOfRangeException(nameof(rule), rule, "Unknown SpanEdgeRule."),
    };
}
