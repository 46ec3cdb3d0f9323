/*
 * Prepares hover-card text: lists of two or more items lose their per-item summaries, and summary
 * text is cut to one trimmed line with a length cap and an ellipsis.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Text;

public static class AnnotationHoverCardComposer
{
    public static IReadOnlyList<AnnotationHoverItem> Compose(IReadOnlyList<AnnotationHoverItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Zero or one item returns the same list, summary kept.
        if (items.Count <= 1) return items;
        var slim = new AnnotationHoverItem[items.Count];
        for (var i = 0; i < items.Count; i++)
            slim[i] = items[i] with { Summary = null };
        return slim;
    }

    public static string SummaryLine(string text, int maxLength = 160)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Everything from the first CR or LF on is dropped.
        if (text.AsSpan().ContainsAny('\r', '\n'))
        {
            var firstNewline = text.IndexOf('\r');
            var secondNewline = text.IndexOf('\n');
            // Picks whichever of CR or LF comes first; for "ab\r\ncd" the cut is at 2, leaving
            // "ab".
            if (firstNewline < 0 || (secondNewline >= 0 && secondNewline < firstNewline))
                firstNewline = secondNewline;
            text = text[..firstNewline];
        }

        var trimmed = text.AsSpan().Trim();
        if (trimmed.Length <= maxLength)
            return trimmed.ToString();

        // A negative maxLength fails on this slice; trailing spaces are trimmed before the
        // ellipsis is added.
        var truncated = trimmed[..maxLength].ToString().TrimEnd();
        return truncated + "…";
    }
}
