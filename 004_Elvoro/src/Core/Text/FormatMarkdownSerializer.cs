/*
 * Turns plain text and its format runs into Markdown, writing one line per paragraph. ToMarkdown
 * first works out each paragraph's structural kind, list kind, depth and list number. It then
 * passes each paragraph to AppendParagraph, which writes a prefix from ParagraphPrefix and then
 * the text through AppendInline. AppendInline writes the inline markers between the characters. It
 * also backslash-escapes characters a Markdown reader would take as syntax, with
 * LiteralStructuralEscapePosition covering constructs that only count at the start of a line.
 */
using System.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public static class FormatMarkdownSerializer
{
    /// <summary>
    /// Paragraphs are joined with this single newline, so n paragraphs give n-1 separators and
    /// there is no trailing newline.
    /// </summary>
    private const char ParagraphSeparator = '\n';

    /// <summary>
    /// Repeated once per list level, so a level-2 item gets four spaces before its marker.
    /// </summary>
    private const string IndentUnit = "  ";
    private const string BoldMarker = "**";
    private const string ItalicMarker = "*";
    private const string StrikethroughMarker = "~~";
    private const string UnderlineOpenMarker = "<u>";
    private const string UnderlineCloseMarker = "</u>";
    /// <summary>
    /// Any of these characters in paragraph text gets a backslash, so literal backslashes,
    /// asterisks, underscores, tildes and angle brackets are not read as inline syntax.
    /// </summary>
    private const string LiteralInlineSyntax = "\\*_~<";

    private const string Heading1Prefix = "# ";
    private const string Heading2Prefix = "## ";
    private const string Heading3Prefix = "### ";
    private const string BulletPrefix = "- ";
    private const string NumberedSuffix = ". ";
    private const string SceneBreakMarker = "#";
    private const string SceneHeadingForcedPrefix = ". ";
    private const string TransitionPrefix = "> ";
    /// <summary>
    /// Compared case-insensitively with the first three characters of a scene heading paragraph.
    /// </summary>
    private static readonly string[] SceneHeadingSlugStarts = ["INT", "EXT"];

    /// <summary>
    /// Openers are written in this order and closers in reverse. So when bold and italic runs end
    /// at the same offset, the italic "*" closes before the bold "**".
    /// </summary>
    private static readonly FormatKind[] InlineKindOrder =
    [FormatKind.Bold, FormatKind.Italic, FormatKind.Strikethrough, FormatKind.Underline];

    public static string ToMarkdown(string text, IReadOnlyList<FormatRun> runs)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        // The lists built below are indexed in step with paragraphs, so index i in each refers to
        // the same paragraph.
        var paragraphs = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
        var structuralKinds = paragraphs
            .Select(paragraph => ParagraphAxes.Structural(runs, paragraph))
            .ToList();
        var listKinds = paragraphs
            .Select(paragraph => ParagraphAxes.List(runs, paragraph))
            .ToList();
        // A paragraph's number depends on the list kind and depth of the paragraphs around it, so
        // all numbers are computed before any paragraph is written.
        var listNumbers = ListNumbering.Compute(
            listKinds.Select(list => new ParagraphListInfo(list.ListKind, list.Depth)).ToList());
        // Only inline runs are passed on, and each paragraph clips them to its own range.
        var inlineRuns = runs
            .Where(run => FormatKinds.IsInline(run.Kind))
            .ToList();

        var output = new StringBuilder();
        for (var index = 0; index < paragraphs.Count; index++)
        {
            if (index > 0) output.Append(ParagraphSeparator);
            AppendParagraph(output, text, paragraphs[index], structuralKinds[index], listKinds[index], listNumbers[index], inlineRuns);
        }

        return output.ToString();
    }

    private static void AppendParagraph(
        StringBuilder builder,
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        (FormatKind? Kind, int Level) listKind,
        int number,
        IReadOnlyList<FormatRun> inlineRuns)
    {
        // The canonical scene break is "#" without trailing space, so it is the
        // one structural kind whose rendering is the bare marker rather than a
        // prefixed heading.
        if (structuralKind == FormatKind.SceneBreak)
        {
            builder.Append(SceneBreakMarker);
            // Returning here skips AppendInline, so any characters inside a scene break paragraph
            // are not written.
            return;
        }

        builder.Append(ParagraphPrefix(text, paragraph, structuralKind, listKind, number));
        AppendInline(builder, text, paragraph, inlineRuns);
    }

    private static string ParagraphPrefix(
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        (FormatKind? Kind, int Level) listKind,
        int number)
    {
        // Level 0 gives no indent. With Level 1, number 3 and kind Numbered, the marker is "  3.
        // ".
        var indent = string.Concat(Enumerable.Repeat(IndentUnit, listKind.Level));
        var marker = listKind.Kind switch
        {
            FormatKind.Bullet => indent + BulletPrefix,
            FormatKind.Numbered => indent + number + NumberedSuffix,
            _ => string.Empty
        };

        var structural = structuralKind switch
        {
            FormatKind.Bullet
                or FormatKind.Numbered
                or FormatKind.SceneBreak => string.Empty,
            FormatKind.Heading1 => Heading1Prefix,
            FormatKind.Heading2 => Heading2Prefix,
            FormatKind.Heading3 => Heading3Prefix,
            // A forced scene heading already spells its own slug — INT./EXT. — and
            // a literal ". " prefix before it would produce "EXT.. " on reload.
            FormatKind.SceneHeading => StartsWithSceneHeadingSlug(text, paragraph) ? string.Empty : NumberedSuffix,
            // Transitions are right-aligned; write them back as a blockquote.
            FormatKind.Transition => TransitionPrefix,
            FormatKind.Title => Heading1Prefix,
            _ => string.Empty
        };

        // The list marker comes before the structural prefix, so a Heading1 paragraph that is also
        // a bullet item renders as "- # ".
        return marker + structural;
    }

    // A scene heading whose text already starts with the slug reloads as a
    // scene heading without the forced marker.
    private static bool StartsWithSceneHeadingSlug(string text, ParagraphRange paragraph)
    {
        // The length check keeps Compare from reading past the paragraph's end. Any paragraph
        // whose first three letters match a slug in any case counts.
        var length = paragraph.End - paragraph.Start;
        foreach (var slug in SceneHeadingSlugStarts)
        {
            if (length >= slug.Length
                && string.Compare(text, paragraph.Start, slug, 0, slug.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }

        return false;
    }

    private static void AppendInline(
        StringBuilder builder,
        string text,
        ParagraphRange paragraph,
        IReadOnlyList<FormatRun> inlineRuns)
    {
        var paragraphLength = paragraph.End - paragraph.Start;
        var literalPosition = LiteralStructuralEscapePosition(text, paragraph);
        // Offsets are stored relative to the paragraph start, and runs that miss the paragraph or
        // clip to zero length are dropped.
        var clippedRuns = new List<(int Start, int End, FormatKind Kind)>();
        foreach (var run in inlineRuns)
        {
            var start = Math.Max(run.Start, paragraph.Start);
            var end = Math.Min(run.End, paragraph.End);
            if (end > start) clippedRuns.Add((start - paragraph.Start, end - paragraph.Start, run.Kind));
        }

        // The loop runs up to paragraphLength inclusive so that runs ending at the last character
        // still get their closing marker after it.
        for (var position = 0; position <= paragraphLength; position++)
        {
            // Closers at an offset are written before openers there. So adjacent bold runs 0–3 and
            // 3–6 over "abcdef" give "**abc****def**".
            foreach (var kind in InlineKindOrder.Reverse())
            {
                foreach (var run in clippedRuns)
                {
                    if (run.End == position && run.Kind == kind) builder.Append(CloseMarker(kind));
                }
            }

            foreach (var kind in InlineKindOrder)
            {
                foreach (var run in clippedRuns)
                {
                    if (run.Start == position && run.Kind == kind) builder.Append(OpenMarker(kind));
                }
            }

            if (position < paragraphLength)
            {
                var textPosition = paragraph.Start + position;
                var character = text[textPosition];
                // A character caught by both tests still gets only one backslash.
                if (textPosition == literalPosition || LiteralInlineSyntax.Contains(character))
                    builder.Append('\\');
                builder.Append(character);
            }
        }
    }

    /// <summary>
    /// Returns the offset in text of the one character to escape so the line is not reread as a
    /// block construct, or -1 if there is none. Leading and trailing whitespace is skipped before
    /// testing.
    /// </summary>
    private static int LiteralStructuralEscapePosition(string text, ParagraphRange paragraph)
    {
        var start = paragraph.Start;
        while (start < paragraph.End && char.IsWhiteSpace(text[start])) start++;
        var end = paragraph.End;
        while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
        if (start == end) return -1;

        var marker = text[start];
        var markerEnd = start;
        while (markerEnd < end && text[markerEnd] == marker) markerEnd++;
        // A line made only of '=' or '-' characters, such as "---", would read as an underline or
        // a rule, so its first character is escaped, giving "\---".
        if ((marker == '=' || marker == '-') && markerEnd == end) return start;

        if (marker == '#')
        {
            var count = markerEnd - start;
            // Only one to three '#' are checked, matching the three heading levels written here. A
            // lone '#' would read as the scene break marker.
            if ((count is >= 1 and <= 3 && markerEnd < end && char.IsWhiteSpace(text[markerEnd])) || (count == 1 && markerEnd == end))
                return start;
        }

        // Plain text like "+ item" would otherwise become a bullet.
        if ((marker == '*' || marker == '+' || marker == '-') && start + 1 < end && char.IsWhiteSpace(text[start + 1]))
            return start;

        // For text that looks like an ordered-list item, the dot is escaped rather than the
        // digits, so "12. apples" is written "12\. apples".
        var numberEnd = start;
        while (numberEnd < end && char.IsDigit(text[numberEnd])) numberEnd++;
        return numberEnd > start && numberEnd + 1 < end && text[numberEnd] == '.' && char.IsWhiteSpace(text[numberEnd + 1])
            ? numberEnd
            : -1;
    }

    /// <summary>
    /// Openers and closers differ only for underline, which uses HTML tags.
    /// </summary>
    private static string OpenMarker(FormatKind kind) => kind switch
    {
        FormatKind.Bold => BoldMarker,
        FormatKind.Italic => ItalicMarker,
        FormatKind.Strikethrough => StrikethroughMarker,
        FormatKind.Underline => UnderlineOpenMarker,
        _ => string.Empty
    };

    private static string CloseMarker(FormatKind kind) => kind switch
    {
        FormatKind.Bold => BoldMarker,
        FormatKind.Italic => ItalicMarker,
        FormatKind.Strikethrough => StrikethroughMarker,
        FormatKind.Underline => UnderlineCloseMarker,
        _ => string.Empty
    };
}
