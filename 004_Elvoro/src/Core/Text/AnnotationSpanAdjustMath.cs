namespace Elvoro.Core.Text;

/// <summary>Pure math for the annotation span-adjust UI.</summary>
public static class AnnotationSpanAdjustMath
{
    /// <summary>A span always covers at least one character.</summary>
    public const int MinimumSpanLength = 1;

    /// <summary>
    /// Moves one boundary: dragging End right (or Start left) extends the span; the opposite
    /// boundary stays put and the span never collapses below <see cref="MinimumSpanLength"/>.
    /// </summary>
    public static (int Start, int End) MoveBoundary(
        int start,
        int end,
        SpanBoundaryKind activeBoundary,
        int candidateOffset,
        int textLength)
    {
        var offset = Math.Clamp(candidateOffset, 0, textLength);

        // Example: span (5, 9) with End dragged to 3 gives (5, 6).
        return activeBoundary switch
        {
            SpanBoundaryKind.End => (start, Math.Max(offset, start + MinimumSpanLength)),
            _ => (Math.Min(offset, end - MinimumSpanLength), end),
        };
    }

    /// <summary>Stops a word step of the moving boundary at the edge of the current line instead of crossing into another line.</summary>
    public static int ApplyWordStepLineStop(
        int currentOffset,
        int candidateOffset,
        int currentLineStart,
        int currentLineEnd,
        int direction)
    {
        // A step stops only while the boundary is still before the line end, so the next step from
        // the end crosses it. With line end 15, a step from 12 to 20 gives 15, then 20.
        if (direction > 0 && candidateOffset > currentLineEnd && currentOffset < currentLineEnd)
            return currentLineEnd;

        if (direction <= 0 && candidateOffset < currentLineStart && currentOffset > currentLineStart)
            return currentLineStart;

        return candidateOffset;
    }

    /// <summary>Expands a selection to the full plain-text paragraph(s) containing it.</summary>
    public static (int Start, int End) ExpandToContainingParagraph(string text, int start, int end)
    {
        var paragraphStart = FormatRangeMath.ParagraphStart(text, start);
        // End is exclusive, so the last covered character is end - 1; an empty selection anchors
        // at start instead.
        var anchorOffset = Math.Max(start, end - 1);
        var paragraphEnd = FormatRangeMath.ParagraphEnd(text, anchorOffset);

        // Keeps one character even when the paragraph range comes back empty.
        return (paragraphStart, Math.Max(paragraphEnd, paragraphStart + MinimumSpanLength));
    }
}

public readonly record struct AnnotationSuggestionTag(Elvoro.Core.Ids.TagId TagId, string Name);

public readonly record struct ExistingAnnotationRange(Elvoro.Core.Ids.TagId TagId, int Start, int Length);

/// <summary>A proposed but not-yet-created proper-noun annotation.</summary>
public readonly record struct ProperNounAnnotationSuggestion(string MentionText, int Start, int Length);
