namespace Elvoro.Core.Text;

using System.Globalization;
using System.Text;
using Elvoro.VisualCore.Text;

/// <summary>
/// Serializes formatted manuscript text into RTF, for rich-text export and clipboard copy.
/// </summary>
/// <remarks>
/// Structural kinds (heading/title) become a font-size override, and headings also make the whole
/// paragraph bold. Inline kinds map to <c>\b</c>/<c>\i</c>/<c>\ul</c>/<c>\strike</c>/<c>\cf</c>/<c>\cb</c>
/// toggles against a <c>{\colortbl}</c> built from the runs' own colors. List paragraphs are indented
/// per level and prefixed with a number or a bullet glyph. Scene breaks center a <c>* * *</c> glyph,
/// and alignment kinds map to paragraph justification controls.
/// </remarks>
public static class RtfClipboardWriter
{
    /// <summary>Body size in half-points (12pt).</summary>
    private const int BodyHalfPoints = 24;
    /// <summary>Title kind size in half-points (28pt).</summary>
    private const int TitleHalfPoints = 56;
    /// <summary>Heading H1/H2/H3 sizes in half-points.</summary>
    private static readonly int[] HeadingHalfPoints = [36, 30, 28];
    /// <summary>List indent-level -> bullet glyph cycle.</summary>
    private static readonly string[] BulletGlyphs = ["•", "◦", "▪"];
    /// <summary>720 twips = 0.5 inch per list level.</summary>
    private const int ListLevelTwips = 720;
    private const string SceneBreakGlyph = "* * *";
    private const string DefaultFontName = "Calibri";

    /// <summary>Document preamble: Calibri in slot 0.</summary>
    private static readonly string DocumentHeaderPrefix =
        "{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0\\fnil " + DefaultFontName + ";}}";

    private static readonly string DocumentHeaderSuffix = "\\fs" + BodyHalfPoints + "\r\n";

    /// <summary>Renders <paramref name="text"/> to a standalone RTF document.</summary>
    public static string ToRtf(string text, IReadOnlyList<FormatRun> runs)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        // Paragraph ranges drive everything below; list kinds, list numbers and per-paragraph
        // lookups are all indexed by position in this list, so they must stay aligned.
        var paragraphs = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
        var listKinds = paragraphs
            .Select(paragraph => ParagraphAxes.List(runs, paragraph))
            .ToList();
        // Numbers are computed over the whole document up front because a numbered item's value
        // depends on the paragraphs before it, not just its own.
        var listNumbers = ComputeListNumbers(listKinds);
        var inlineRuns = runs.Where(run => FormatKinds.IsInline(run.Kind)).ToList();
        // The table is built before any text so that every \cf/\cb index emitted later refers to a
        // slot that already exists in the header.
        var (colorTable, colorIndex) = BuildColorTable(runs);

        var builder = new StringBuilder();
        builder.Append(DocumentHeaderPrefix);
        // With no valid colors the table is skipped entirely; ColorTableIndex then returns 0 for
        // everything, which is the Auto slot RTF assumes when no table is present.
        if (colorIndex.Count > 0)
        {
            builder.Append(colorTable);
        }

        builder.Append(DocumentHeaderSuffix);

        // Starts at body size because DocumentHeaderSuffix already emitted \fs24, so the first
        // segment only writes \fs when it differs.
        var charState = new CharState { FontHalfPoints = BodyHalfPoints };
        for (var paragraphIndex = 0; paragraphIndex < paragraphs.Count; paragraphIndex++)
        {
            var paragraph = paragraphs[paragraphIndex];
            var (listKind, listIndent) = listKinds[paragraphIndex];
            AppendParagraph(
                builder,
                ref charState,
                text,
                paragraph,
                ParagraphAxes.Structural(runs, paragraph),
                listKind,
                listIndent,
                listNumbers[paragraphIndex],
                ParagraphAxes.Alignment(runs, paragraph),
                inlineRuns,
                colorIndex);
        }

        // Closes the group opened by "{\rtf1" in the header; without it the document is malformed.
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// RTF color table: slot 0 is reserved Auto, so each distinct valued-inline color gets its own slot 1+.
    /// </summary>
    private static (string Table, IReadOnlyDictionary<string, int> Index) BuildColorTable(IReadOnlyList<FormatRun> runs)
    {
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var builder = new StringBuilder("{\\colortbl;");
        foreach (var run in runs)
        {
            if (!FormatKinds.IsValuedInline(run.Kind))
            {
                continue;
            }

            var hex = run.ColorHex;
            // Duplicate hex strings keep their first slot, and malformed ones get no slot, so they
            // fall back to Auto. Matching is ordinal, so "#FF0000" and "#ff0000" take separate
            // slots.
            if (hex is null || index.ContainsKey(hex) || !TryParseHexColor(hex, out var r, out var g, out var b))
            {
                continue;
            }

            builder.Append("\\red").Append(r).Append("\\green").Append(g).Append("\\blue").Append(b).Append(';');
            // Slots are numbered from 1 in insertion order: the first distinct color is \cf1, the
            // second \cf2, matching their order in the emitted table.
            index[hex] = index.Count + 1;
        }

        builder.Append('}');
        return (builder.ToString(), index);
    }

    private static bool TryParseHexColor(string hex, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        // Only the "#RRGGBB" form is accepted; "#F00" or "FF0000" return false.
        if (hex.Length != 7 || hex[0] != '#')
        {
            return false;
        }

        return byte.TryParse(hex.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r)
            && byte.TryParse(hex.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g)
            && byte.TryParse(hex.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b);
    }

    /// <summary>
    /// Tracks the character formatting already in effect in the output. Paragraphs share it through
    /// ref because \pard resets only paragraph properties, not character ones.
    /// </summary>
    private struct CharState
    {
        public bool Bold;
        public bool Italic;
        public bool Underline;
        public bool Strike;
        public int FontHalfPoints;
        public string? TextColorHex;
        public string? HighlightHex;
    }

    private static void AppendParagraph(
        StringBuilder builder,
        ref CharState charState,
        string text,
        ParagraphRange paragraph,
        FormatKind? structuralKind,
        FormatKind? listKind,
        int listIndent,
        int listNumber,
        FormatKind? alignment,
        IReadOnlyList<FormatRun> inlineRuns,
        IReadOnlyDictionary<string, int> colorIndex)
    {
        // \pard clears the previous paragraph's indent and justification, so a list or centered
        // paragraph does not leak into the next one.
        builder.Append("\\pard ");

        // A scene break ignores its own text and inline runs; the paragraph becomes a centered "*
        // * *" in plain body formatting.
        if (structuralKind == FormatKind.SceneBreak)
        {
            builder.Append("\\qc ");
            ApplyCharState(builder, ref charState, bold: false, italic: false, underline: false, strike: false, BodyHalfPoints, null, null, colorIndex);
            AppendEscaped(builder, SceneBreakGlyph);
            builder.Append("\\par\r\n");
            return;
        }

        var alignmentControl = AlignmentControlWord(alignment);
        if (alignmentControl is not null)
        {
            builder.Append(alignmentControl).Append(' ');
        }

        var (isHeading, headingHalfPoints) = HeadingBlockStyle(structuralKind);
        if (listKind is { } list)
        {
            // Indent is one level deeper than listIndent: level 0 gives \li720 (0.5 inch), level 2
            // gives \li2160. Negative indents are clamped to 0.
            builder.Append("\\li").Append(ListLevelTwips * (Math.Max(0, listIndent) + 1)).Append(' ');
            var bullet = list == FormatKind.Numbered
                ? $"{listNumber}. "
                : BulletGlyphs[Math.Max(0, listIndent) % BulletGlyphs.Length] + " ";
            // The marker is always written plain at body size, so a bold or colored first run does
            // not style the number or bullet.
            ApplyCharState(builder, ref charState, bold: false, italic: false, underline: false, strike: false, BodyHalfPoints, null, null, colorIndex);
            AppendEscaped(builder, bullet);
        }

        var segments = FormatSegmentMath.SegmentInline(inlineRuns, paragraph.Start, paragraph.End);
        foreach (var segment in segments)
        {
            // A heading makes every run of its paragraph bold.
            var bold = isHeading || segment.Kinds.Contains(FormatKind.Bold);
            var italic = segment.Kinds.Contains(FormatKind.Italic);
            var underline = segment.Kinds.Contains(FormatKind.Underline);
            var strike = segment.Kinds.Contains(FormatKind.Strikethrough);
            // A heading or title size applies to every segment, so mixed emphasis inside a heading
            // keeps the heading size.
            var fontHalfPoints = headingHalfPoints ?? BodyHalfPoints;
            ApplyCharState(builder, ref charState, bold, italic, underline, strike, fontHalfPoints, segment.TextColorHex, segment.HighlightColorHex, colorIndex);
            AppendEscaped(builder, text.Substring(segment.Start, segment.Length));
        }

        builder.Append("\\par\r\n");
    }

    /// <summary>Maps alignment kinds to RTF paragraph justification controls (left needs no control word).</summary>
    private static string? AlignmentControlWord(FormatKind? alignmentKind) => alignmentKind switch
    {
        FormatKind.AlignCenter => "\\qc",
        FormatKind.AlignRight => "\\qr",
        FormatKind.AlignJustify => "\\qj",
        _ => null,
    };

    /// <summary>Heading/title size override plus whether the paragraph is a bold heading.</summary>
    private static (bool IsHeading, int? FontHalfPoints) HeadingBlockStyle(FormatKind? structuralKind) => structuralKind switch
    {
        FormatKind.Heading1 => (true, HeadingHalfPoints[0]),
        FormatKind.Heading2 => (true, HeadingHalfPoints[1]),
        FormatKind.Heading3 => (true, HeadingHalfPoints[2]),
        FormatKind.Title => (false, TitleHalfPoints),
        _ => (false, null),
    };

    /// <summary>Emits only the toggles that change state (so unchanged formatting stays a run, not a stray \b0).</summary>
    private static void ApplyCharState(
        StringBuilder builder,
        ref CharState state,
        bool bold,
        bool italic,
        bool underline,
        bool strike,
        int fontHalfPoints,
        string? textColorHex,
        string? highlightHex,
        IReadOnlyDictionary<string, int> colorIndex)
    {
        // Only a changed attribute produces a control word, so consecutive segments with the same
        // formatting merge into one visible run.
        if (bold != state.Bold)
        {
            builder.Append(bold ? "\\b " : "\\b0 ");
            state.Bold = bold;
        }

        if (italic != state.Italic)
        {
            builder.Append(italic ? "\\i " : "\\i0 ");
            state.Italic = italic;
        }

        if (underline != state.Underline)
        {
            builder.Append(underline ? "\\ul " : "\\ulnone ");
            state.Underline = underline;
        }

        if (strike != state.Strike)
        {
            builder.Append(strike ? "\\strike " : "\\strike0 ");
            state.Strike = strike;
        }

        if (fontHalfPoints != state.FontHalfPoints)
        {
            builder.Append("\\fs").Append(fontHalfPoints).Append(' ');
            state.FontHalfPoints = fontHalfPoints;
        }

        if (textColorHex != state.TextColorHex)
        {
            // A color missing from the table (null or unparsable hex) resets to slot 0, which is
            // Auto.
            builder.Append("\\cf").Append(ColorTableIndex(textColorHex, colorIndex)).Append(' ');
            state.TextColorHex = textColorHex;
        }

        if (highlightHex != state.HighlightHex)
        {
            builder.Append("\\cb").Append(ColorTableIndex(highlightHex, colorIndex)).Append(' ');
            state.HighlightHex = highlightHex;
        }
    }

    /// <summary>Slot 0 is Auto in the table, so null/unknown colors reset to Auto.</summary>
    private static int ColorTableIndex(string? hex, IReadOnlyDictionary<string, int> colorIndex) =>
        hex is not null && colorIndex.TryGetValue(hex, out var index) ? index : 0;

    /// <summary>Escapes RTF control characters; emits every non-ASCII or control UTF-16 unit as a signed \u escape with a '?' fallback.</summary>
    private static void AppendEscaped(StringBuilder builder, string segment)
    {
        foreach (var character in segment)
        {
            switch (character)
            {
                case '\\':
                    builder.Append("\\\\");
                    break;
                case '{':
                    builder.Append("\\{");
                    break;
                case '}':
                    builder.Append("\\}");
                    break;
                case '\t':
                    builder.Append("\\tab ");
                    break;
                default:
                    if (character < 32 || character > 126)
                    {
                        var word = unchecked((short)character);
                        builder.Append("\\u").Append(word).Append('?');
                    }
                    else
                    {
                        builder.Append(character);
                    }

                    break;
            }
        }
    }

    /// <summary>Uses <see cref="ListNumbering"/> for the list numbers.</summary>
    private static IReadOnlyList<int> ComputeListNumbers(IReadOnlyList<(FormatKind? Kind, int Indent)> listKinds) =>
        ListNumbering.Compute(listKinds.Select(kind => new ParagraphListInfo(kind.Kind, kind.Indent)).ToList());
}
