/*
 * Converts a Markdown manuscript into scene fragments, each holding a title, plain text and format
 * runs over that text. Import normalizes newlines and splits the lines into sections at level-1
 * headings and scene separators. It then parses each section line by line into newline-joined
 * text, tagging headings and list items, and runs a recursive inline parser for emphasis,
 * strikethrough, underline and backslash escapes. Runs from nested parses are shifted by the
 * offset where their text lands, so their positions index into the final fragment content.
 * Sections that are blank or parse to whitespace produce no fragment.
 */
using System.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

public static class MarkdownManuscriptImporter
{
    /// <summary>
    /// Columns per list indent level. A tab counts as this many columns, so "\t- x" and "  - x"
    /// both give level 1.
    /// </summary>
    private const int ListIndentWidth = 2;
    /// <summary>
    /// Bounds ParseInline recursion. At this depth markers are no longer matched and are copied as
    /// literal text.
    /// </summary>
    private const int MaximumInlineNestingDepth = 32;
    /// <summary>
    /// Only a line whose trimmed text is exactly this is a separator, so "* * *" does not qualify.
    /// </summary>
    private const string SceneSeparator = "***";
    private const int DashSeparatorMinimumLength = 3;
    /// <summary>
    /// Characters a preceding backslash turns into literals. A backslash before any other character
    /// is kept along with that character.
    /// </summary>
    private const string EscapableLiteralSyntax = @"\*_~<#=-+.";

    // CommonMark permits emphasis, strong, and strikethrough nesting in either direction. Keep the opening
    // delimiters in precedence order so a `***mixed***` run selects strong emphasis before oblique emphasis.
    private static readonly (string Syntax, FormatKind Kind)[] InlineMarkers =
    [
        ("**", FormatKind.Bold),
        ("__", FormatKind.Bold),
        ("~~", FormatKind.Strikethrough),
        ("<u>", FormatKind.Underline),
        ("*", FormatKind.Italic),
        ("_", FormatKind.Italic)
    ];

    /// <summary>
    /// Returns fragments in source order and throws on null markdown or a blank fallback title.
    /// Empty markdown yields an empty list.
    /// </summary>
    public static IReadOnlyList<MarkdownSceneFragment> Import(string markdown, string fallbackTitle)
    {
        ArgumentNullException.ThrowIfNull(markdown);
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackTitle);

        // Normalizing first lets CRLF and lone CR split into the same lines, so no line keeps a
        // trailing '\r' that would defeat the blank-line and separator checks.
        var lines = NormalizeNewlines(markdown).Split('\n');
        var sourceFragments = SplitAtBoundaries(lines, fallbackTitle);
        var fragments = new List<MarkdownSceneFragment>();

        foreach (SourceFragment sourceFragment in sourceFragments)
        {
            IReadOnlyList<string> fragmentLines = TrimBlankLines(sourceFragment.Lines);
            if (fragmentLines.Count == 0) continue;

            (string content, IReadOnlyList<FormatRun> formatting) = ParseFormattedText(fragmentLines);
            // A section whose only line is "## " becomes an empty heading and is dropped here.
            if (string.IsNullOrWhiteSpace(content)) continue;

            fragments.Add(new MarkdownSceneFragment(
                sourceFragment.Title,
                content,
                FormatRangeMath.Normalize(formatting, content)));
        }
        return fragments;
    }

    /// <summary>
    /// CRLF is replaced first so it becomes one newline rather than two.
    /// </summary>
    private static string NormalizeNewlines(string markdown) => markdown.Replace("\r\n", "\n").Replace('\r', '\n');

    private static bool IsSceneSeparator(string line) => line.Trim() == SceneSeparator;

    /// <summary>
    /// For example, "---" and " ----- " qualify, but "--" and "-- -" do not.
    /// </summary>
    private static bool IsDashSceneSeparator(string line)
    {
        string trimmed = line.Trim();
        return trimmed.Length >= DashSeparatorMinimumLength && trimmed.All(character => character == '-');
    }

    /// <summary>
    /// SplitAtBoundaries tests for level-1 headings before calling this. Because index must be
    /// above 0, a dash line on the first line is never a boundary.
    /// </summary>
    private static bool IsSceneBoundary(IReadOnlyList<string> lines, int index)
    {
        string line = lines[index];
        if (IsSceneSeparator(line)) return true;
        // `---` is also a setext-heading underline. A document-level scene divider therefore must have a blank
        // source line before it; a dash line after prose remains a heading underline.
        return index > 0 && string.IsNullOrWhiteSpace(lines[index - 1]) && IsDashSceneSeparator(line);
    }

    /// <summary>
    /// Collects lines until a level-1 heading or a scene boundary, then flushes them. Level-2 and
    /// level-3 headings stay in the section for ParseFormattedText. Titles are numbered from
    /// fragments.Count after the flush, so sections dropped as empty use no number. With fallback
    /// "Scene", the lines "a", "***", "b" give "Scene" and "Scene 2". A separator on the first line
    /// gives the content after it the title "Scene".
    /// </summary>
    private static IReadOnlyList<SourceFragment> SplitAtBoundaries(
        IReadOnlyList<string> lines,
        string fallbackTitle)
    {
        var fragments = new List<SourceFragment>();
        string currentTitle = fallbackTitle;
        var currentLines = new List<string>();

        for (int index = 0; index < lines.Count; index++)
        {
            if (TryReadHeading(lines, index, out Heading heading) && heading.Level == 1)
            {
                AddFragment(fragments, currentTitle, currentLines);
                // The title is parsed inline so markup is stripped: "# **Dawn**" gives "Dawn".
                currentTitle = string.IsNullOrWhiteSpace(heading.Title)
                    ? NumberedFallbackTitle(fallbackTitle, fragments.Count)
                    : ParseInline(heading.Title).Text.Trim();
                currentLines = [];
                // Skips the '=' underline of a setext heading. ATX headings count one line and
                // skip nothing.
                index += heading.SourceLineCount - 1;
                continue;
            }

            if (IsSceneBoundary(lines, index))
            {
                AddFragment(fragments, currentTitle, currentLines);
                currentTitle = NumberedFallbackTitle(fallbackTitle, fragments.Count);
                currentLines = [];
                continue;
            }

            // Separator and level-1 heading lines are not kept as content.
            currentLines.Add(lines[index]);
        }

        AddFragment(fragments, currentTitle, currentLines);
        return fragments;
    }

    /// <summary>
    /// Dropping blank-only sections stops consecutive separators from creating empty fragments.
    /// </summary>
    private static void AddFragment(
        List<SourceFragment> fragments,
        string title,
        IReadOnlyList<string> lines)
    {
        IReadOnlyList<string> trimmedLines = TrimBlankLines(lines);
        if (trimmedLines.Count > 0)
        {
            fragments.Add(new SourceFragment(title, trimmedLines));
        }
    }

    /// <summary>
    /// ("Chapter", 0) gives "Chapter" and ("Chapter", 2) gives "Chapter 3".
    /// </summary>
    private static string NumberedFallbackTitle(string fallbackTitle, int zeroBasedIndex) =>
        zeroBasedIndex == 0 ? fallbackTitle : $"{fallbackTitle} {zeroBasedIndex + 1}";

    /// <summary>
    /// Inner blank lines are kept and become paragraph breaks once joined with '\n'. An all-blank
    /// input gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> TrimBlankLines(IReadOnlyList<string> lines)
    {
        int first = 0;
        int last = lines.Count;
        while (first < lines.Count && string.IsNullOrWhiteSpace(lines[first])) first++;
        while (last > first && string.IsNullOrWhiteSpace(lines[last - 1])) last--;
        return lines.Skip(first).Take(last - first).ToList();
    }

    /// <summary>
    /// An ATX heading wins over a setext one. The hash count stops at three, so "#### x" fails the
    /// whitespace test and stays plain text, as does "#Title". SourceLineCount tells callers how
    /// many lines to consume.
    /// </summary>
    private static bool TryReadHeading(IReadOnlyList<string> lines, int index, out Heading heading)
    {
        string line = lines[index];

        string trimmed = line.TrimStart();
        int level = 0;
        while (level < trimmed.Length && level < 3 && trimmed[level] == '#') level++;
        if (level > 0 && level < trimmed.Length && char.IsWhiteSpace(trimmed[level]))
        {
            // One whitespace character after the hashes is skipped and the rest is trimmed.
            string title = trimmed[(level + 1)..].Trim();
            title = TrimClosingHeadingHashes(title);
            heading = new Heading(level, title, 1);
            return true;
        }

        // Any underline length counts, so a single "-" under prose makes that prose a level-2
        // heading.
        if (index + 1 < lines.Count && !string.IsNullOrWhiteSpace(line) && TrySetextLevel(lines[index + 1], out level))
        {
            // Setext titles keep any trailing hashes because closing-hash removal applies only to
            // ATX.
            heading = new Heading(level, line.Trim(), 2);
            return true;
        }

        heading = default;
        return false;
    }

    /// <summary>
    /// "Title ##" gives "Title". A title made only of hashes, such as "##", is unchanged because
    /// hashStart reaches 0.
    /// </summary>
    private static string TrimClosingHeadingHashes(string title)
    {
        // ATX headings may end with a separate space-delimited closing sequence. Do not remove hashes that are
        // part of the title text itself, such as `A#`.
        int hashStart = title.Length;
        while (hashStart > 0 && title[hashStart - 1] == '#') hashStart--;
        return hashStart < title.Length && hashStart > 0 && char.IsWhiteSpace(title[hashStart - 1])
            ? title[..hashStart].TrimEnd()
            : title;
    }

    /// <summary>
    /// Inner spaces disqualify an underline, so "= =" fails.
    /// </summary>
    private static bool TrySetextLevel(string line, out int level)
    {
        string trimmed = line.Trim();
        if (trimmed.Length == 0)
        {
            level = 0;
            return false;
        }

        if (trimmed.All(character => character == '='))
        {
            level = 1;
            return true;
        }

        if (trimmed.All(character => character == '-'))
        {
            level = 2;
            return true;
        }

        level = 0;
        return false;
    }

    /// <summary>
    /// Lines are joined with '\n', and blank lines contribute empty text. Runs for inner formatting
    /// are added before the heading or list run that encloses them.
    /// </summary>
    private static (string Text, IReadOnlyList<FormatRun> Formatting) ParseFormattedText(
        IReadOnlyList<string> lines)
    {
        var content = new StringBuilder();
        var formatting = new List<FormatRun>();
        for (int index = 0; index < lines.Count; index++)
        {
            // The separator goes before each line, so there is no trailing newline. A setext
            // underline skipped by index++ adds no newline.
            if (index > 0) content.Append('\n');

            string line = lines[index];
            if (TryReadHeading(lines, index, out Heading heading))
            {
                int start = content.Length;
                InlineResult headingContent = ParseInline(heading.Title);
                content.Append(headingContent.Text);
                AddShiftedRuns(formatting, headingContent.Runs, start);
                formatting.Add(new FormatRun(HeadingKind(heading.Level), start, headingContent.Text.Length, 0));
                // Consumes the setext underline so it is not parsed as content.
                if (heading.SourceLineCount == 2) index++;
                continue;
            }

            int lineStart = content.Length;
            string markdownLine = line;
            FormatKind? listKind = TryRemoveListMarker(markdownLine, out string itemContent, out int indentLevel);
            // The marker is removed before inline parsing, so "- *x*" yields the text "x" with
            // Italic and Bullet runs.
            if (listKind is not null) markdownLine = itemContent;
            InlineResult lineContent = ParseInline(markdownLine);
            content.Append(lineContent.Text);
            AddShiftedRuns(formatting, lineContent.Runs, lineStart);
            if (listKind is { } kind)
            {
                formatting.Add(new FormatRun(kind, lineStart, lineContent.Text.Length, indentLevel));
            }
        }
        return (content.ToString(), formatting);
    }

    /// <summary>
    /// Only levels 1 to 3 reach here, because ATX stops at three hashes and setext yields 1 or 2.
    /// </summary>
    private static FormatKind HeadingKind(int level) => level switch
    {
        1 => FormatKind.Heading1,
        2 => FormatKind.Heading2,
        _ => FormatKind.Heading3
    };

    /// <summary>
    /// A marker must be followed by whitespace, so "-x" and "1.x" stay plain text. Only that one
    /// character is removed, and any further spaces stay in the content. Non-list lines keep their
    /// leading whitespace as text.
    /// </summary>
    private static FormatKind? TryRemoveListMarker(
        string line,
        out string content,
        out int indentLevel)
    {
        // CommonMark treats a thematic break's leading `*` as content, not as the marker for an empty list item.
        if (line.Trim() == "* * *")
        {
            // Left as text. Inline parsing then treats the span between the stars as whitespace
            // and keeps "* * *" literally.
            content = line;
            indentLevel = 0;
            return null;
        }

        int index = 0;
        int width = 0;
        while (index < line.Length && line[index] is ' ' or '\t')
        {
            width += line[index++] == '\t' ? ListIndentWidth : 1;
        }
        // Integer division: 3 spaces give level 1, and 1 space gives level 0.
        indentLevel = width / ListIndentWidth;

        if (index + 1 < line.Length && line[index] is '*' or '+' or '-' && char.IsWhiteSpace(line[index + 1]))
        {
            content = line[(index + 2)..];
            return FormatKind.Bullet;
        }

        int digitStart = index;
        while (index < line.Length && char.IsDigit(line[index])) index++;
        // "12. Go" has digits "12", then '.', then a space, so its content is "Go".
        if (index > digitStart && index + 1 < line.Length && line[index] == '.' && char.IsWhiteSpace(line[index + 1]))
        {
            content = line[(index + 2)..];
            return FormatKind.Numbered;
        }

        // indentLevel is reset because it was already set from the leading whitespace.
        content = line;
        indentLevel = 0;
        return null;
    }

    private static InlineResult ParseInline(string source) => ParseInline(source, 0, source.Length, 0);

    /// <summary>
    /// Parses source[start, end) left to right. At each point it tries an escape, then a matched
    /// marker pair whose interior it parses recursively, and otherwise copies one character. For
    /// "***mixed***", "**" wins by order. The inner "*…*" span is passed over, so the closer is at
    /// 9. The result is "mixed" with Italic(0,5) then Bold(0,5).
    /// </summary>
    private static InlineResult ParseInline(string source, int start, int end, int depth)
    {
        var text = new StringBuilder();
        var runs = new List<FormatRun>();
        int index = start;

        while (index < end)
        {
            // A backslash at the end of the range is kept as a literal.
            if (source[index] == '\\' && index + 1 < end && EscapableLiteralSyntax.Contains(source[index + 1]))
            {
                text.Append(source[index + 1]);
                index += 2;
                continue;
            }

            if (depth < MaximumInlineNestingDepth && TryOpeningMarker(source, index, end, out string marker, out FormatKind kind) &&
                FindClosingMarker(source, index + marker.Length, end, marker, out int closingPosition))
            {
                InlineResult nested = ParseInline(source, index + marker.Length, closingPosition, depth + 1);
                // A whitespace-only span such as "** **" gets no run. Only the current character
                // is emitted and the scan moves on, so the markers stay in the text.
                if (!string.IsNullOrWhiteSpace(nested.Text))
                {
                    int contentStart = text.Length;
                    text.Append(nested.Text);
                    AddShiftedRuns(runs, nested.Runs, contentStart);
                    runs.Add(new FormatRun(kind, contentStart, nested.Text.Length, 0));
                    // For "<u>" this skips the four-character "</u>".
                    index = closingPosition + ClosingMarker(marker).Length;
                    continue;
                }
            }

            text.Append(source[index]);
            index++;
        }

        return new InlineResult(text.ToString(), runs);
    }

    /// <summary>
    /// Returns the first candidate in InlineMarkers order. A marker must leave at least one
    /// character before end, so it cannot open at the end of the range. Underscore openers between
    /// letters or digits are rejected, so snake_case stays literal.
    /// </summary>
    private static bool TryOpeningMarker(
        string source,
        int position,
        int end,
        out string marker,
        out FormatKind kind)
    {
        foreach (var candidate in InlineMarkers)
        {
            if (position + candidate.Syntax.Length >= end) continue;
            if (!source.AsSpan(position, candidate.Syntax.Length).SequenceEqual(candidate.Syntax.AsSpan())) continue;
            if (candidate.Syntax.Contains('_') && IsInsideWord(source, position, candidate.Syntax.Length)) continue;

            marker = candidate.Syntax;
            kind = candidate.Kind;
            return true;
        }
        marker = string.Empty;
        kind = default;
        return false;
    }

    /// <summary>
    /// This checks the whole source, not the range bounds: "a_b" is inside a word but "_b" is not.
    /// </summary>
    private static bool IsInsideWord(string source, int position, int markerLength)
    {
        bool before = position > 0 && char.IsLetterOrDigit(source[position - 1]);
        int afterPosition = position + markerLength;
        bool after = afterPosition < source.Length && char.IsLetterOrDigit(source[afterPosition]);
        return before && after;
    }

    /// <summary>
    /// Returns the earliest valid closer, or false with -1.
    /// </summary>
    private static bool FindClosingMarker(
        string source,
        int searchStart,
        int end,
        string openingMarker,
        out int closingPosition)
    {
        string closingMarker = ClosingMarker(openingMarker);
        for (int position = searchStart; position + closingMarker.Length <= end; position++)
        {
            // A closer preceded by a backslash is escaped. searchStart itself is not checked
            // because the character before it ends the opening marker.
            if (position > searchStart && source[position - 1] == '\\') continue;
            // A nested span of the same delimiter character with another length, such as `**` inside `*` or
            // `*` inside `**`, is passed over as a unit when the outer closer still follows it.
            if (TryOpeningMarker(source, position, end, out string inner, out _) && inner != openingMarker &&
                inner[0] == openingMarker[0] &&
                FindFirstClosingMarker(source, position + inner.Length, end, inner, out int innerClosing) &&
                FindFirstClosingMarker(source, innerClosing + inner.Length, end, openingMarker, out _))
            {
                // This is one less because the loop increments position.
                position = innerClosing + inner.Length - 1;
                continue;
            }
            if (!source.AsSpan(position, closingMarker.Length).SequenceEqual(closingMarker.AsSpan())) continue;
            if (openingMarker.Contains('_') && IsInsideWord(source, position, closingMarker.Length)) continue;

            closingPosition = position;
            return true;
        }

        closingPosition = -1;
        return false;
    }

    /// <summary>
    /// This is the same search without the nested-span skip. FindClosingMarker uses it for
    /// lookahead, so that lookahead never recurses.
    /// </summary>
    private static bool FindFirstClosingMarker(
        string source,
        int searchStart,
        int end,
        string openingMarker,
        out int closingPosition)
    {
        string closingMarker = ClosingMarker(openingMarker);
        for (int position = searchStart; position + closingMarker.Length <= end; position++)
        {
            if (position > searchStart && source[position - 1] == '\\') continue;
            if (!source.AsSpan(position, closingMarker.Length).SequenceEqual(closingMarker.AsSpan())) continue;
            if (openingMarker.Contains('_') && IsInsideWord(source, position, closingMarker.Length)) continue;

            closingPosition = position;
            return true;
        }

        closingPosition = -1;
        return false;
    }

    /// <summary>
    /// Underline is the only marker whose closer differs from its opener.
    /// </summary>
    private static string ClosingMarker(string openingMarker) => openingMarker == "<u>" ? "</u>" : openingMarker;

    /// <summary>
    /// Nested runs are relative to their own text. Shifting them by where that text starts locates
    /// them in the enclosing text.
    /// </summary>
    private static void AddShiftedRuns(List<FormatRun> destination, IReadOnlyList<FormatRun> source, int offset)
    {
        destination.AddRange(source.Select(run => run with { Start = run.Start + offset }));
    }

    /// <summary>
    /// SourceLineCount is 1 for ATX headings and 2 for setext headings.
    /// </summary>
    private readonly record struct Heading(int Level, string Title, int SourceLineCount);

    private sealed record SourceFragment(string Title, IReadOnlyList<string> Lines);

    private sealed record InlineResult(string Text, IReadOnlyList<FormatRun> Runs);
}
