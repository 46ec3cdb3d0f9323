using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

/// <summary>
/// Reduces pasted clipboard content to plain text plus a formatting overlay.
/// </summary>
/// <remarks>
/// <para>
/// WinUI's <c>DataPackageView.TryGetHtmlFormatAsync</c> returns the raw
/// <c>CF_HTML</c> payload. This is the clipboard HTML produced by Word, Google
/// Docs and web pages, and it is never handed over as a plain string. The
/// payload carries a header of version/offset pairs followed by the document
/// fragment, normally delimited by the <c>StartFragment</c>/<c>EndFragment</c>
/// comment markers. Some sources omit the markers, so detection also falls back
/// to an embedded <c>html</c> tag preceded by the header.
/// </para>
///
/// <para>
/// The document fragment is then walked with a forgiving tag scanner that maps
/// emphasis, heading, list, and paragraph structure onto <see cref="FormatRun"/>
/// ranges over the extracted text. No regular expressions are used: the HTML
/// folded onto the notepad is a small, well-defined subset, and an ordered tag
/// scan handles tags that may be unclosed or crossed without half-tag failure
/// modes. The model is flat, so emphasis nesting is preserved: text inside
/// both a bold and an italic tag carries both kinds.
/// </para>
///
/// <para>
/// Beyond the structural tags, the scanner recognizes <em>observed source
/// conventions</em>. This is markup that Word, Google Docs, and web pages place
/// on pasted fragments without using the standard tags at all:
/// <list type="bullet">
///   <item><description>
///   Bold and italic emphasis is most often applied through a <c>style</c>
///   attribute (<c>font-weight: bold</c>, <c>font-style: italic</c>), including
///   Google Docs' numeric weights, which carry no plain tag.
///   </description></item>
///   <item><description>
///   Word signals a heading through its paragraph <c>class</c>
///   (<c>MsoTitle</c>, <c>MsoHeading2</c>); Word and web markup also carry
///   alignment in a paragraph <c>style</c> attribute (<c>text-align: center</c>).
///   </description></item>
///   <item><description>
///   Word list depth lives in an <c>mso-list</c>
///   style attribute rather than nested list tags, and its literal bullet and
///   number glyphs sit in the clipboard as ordinary text.
///   </description></item>
///   <item><description>
///   Wrapper elements (<c>&lt;style&gt;</c> and <c>&lt;script&gt;</c> blocks,
///   HTML comments) and character entities other than the five standard ones
///   appear throughout these documents, so they fold to nothing and decode,
///   respectively.
///   </description></item>
/// </list>
/// </para>
///
/// <para>
/// Word and web list items frequently lead with a literal bullet or number glyph
/// as visible text rather than in a CSS-rendered <c>list-style-type</c>. When
/// such a glyph opens a paragraph that carries no other paragraph kind, the
/// scanner treats it as a bulleted list item and discards the glyph itself.
/// </para>
/// </remarks>
public static class HtmlClipboardParser
{
    private const string StartFragmentComment = "<!--StartFragment-->";
    private const string EndFragmentComment = "<!--EndFragment-->";
    private const string HtmlTagMarker = "<html";
    private const string VersionHeaderPrefix = "Version:";

    /// <summary>Unwraps a <c>CF_HTML</c> clipboard payload to its fragment.</summary>
    public static string ParseCfHtml(string cfHtmlPayload)
    {
        ArgumentNullException.ThrowIfNull(cfHtmlPayload);

        int start = cfHtmlPayload.IndexOf(StartFragmentComment, StringComparison.OrdinalIgnoreCase);
        int end = cfHtmlPayload.IndexOf(EndFragmentComment, StringComparison.OrdinalIgnoreCase);
        // Markers count only in order; an EndFragment before StartFragment falls through to the
        // other rules.
        if (start >= 0 && end > start)
        {
            return cfHtmlPayload[(start + StartFragmentComment.Length)..end];
        }

        // Some producers omit the fragment markers but still emit the header.
        int htmlTag = cfHtmlPayload.IndexOf(HtmlTagMarker, StringComparison.OrdinalIgnoreCase);
        // htmlTag must be past index 0 so a header can precede it. A bare document starting with
        // "<html" is returned whole below.
        if (htmlTag > 0 && cfHtmlPayload[..htmlTag].Contains(VersionHeaderPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return cfHtmlPayload[htmlTag..];
        }

        return cfHtmlPayload;
    }

    /// <summary>
    /// Walks an HTML fragment into plain text plus style runs. The extracted
    /// text is already normalized: it contains no entities, tags, or hard
    /// newlines outside paragraph breaks.
    /// </summary>
    public static (string Text, IReadOnlyList<FormatRun> Runs) ToFormattedText(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        return new FragmentScanner().Scan(html);
    }

    /// <summary>
    /// Single-pass folder from an HTML fragment to plain text plus style runs.
    ///
    /// Inline emphasis is tracked with an open stack: opening records the text
    /// offset, closing emits a run that covers everything emitted since. A tag
    /// closed out of order closes the nearest open tag of the same kind, and a
    /// tag that is never closed emits no run. This is the intended lenient
    /// degradation for pasted material that is rarely perfectly nested.
    ///
    /// Block structure is flat rather than hierarchical: <c>p</c>, <c>div</c>,
    /// and <c>br</c> end the current paragraph; <c>h1</c>–<c>h3</c> and
    /// <c>ul</c>/<c>ol</c>/<c>li</c> come in matched open/close forms. Every
    /// paragraph break emitted becomes a newline in the plain text and closes
    /// the current paragraph's classified run.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Three of these conventions are item-specific state rather than generic
    /// block handling, and the scanner keeps each one as its own latch:
    /// <list type="bullet">
    ///   <item><description>
    ///   A heading paragraph takes its alignment from its own style attribute,
    ///   since it opens after the paragraph it must not be confused with.
    ///   </description></item>
    ///   <item><description>
    ///   A Word list paragraph waits for its list-start span, so the
    ///   numbered-versus-bulleted decision resolves when that span closes.
    ///   </description></item>
    ///   <item><description>
    ///   Literal bullet and number glyphs opening a paragraph consume the
    ///   separator space that follows them, so a bare marker does not leave a
    ///   stray leading space, and a real space inside a word is never touched.
    ///   </description></item>
    /// </list>
    /// </para>
    /// </remarks>
    private sealed class FragmentScanner
    {
        // A longest valid body is "#x10FFFF". Capping the lookahead keeps an
        // unterminated or absurd entity from extending the decode scan.
        private const int MaxEntityBodyLength = 12;
        private const int SurrogateRangeStart = 0xD800;
        private const int SurrogateRangeEnd = 0xDFFF;

        // Glyphs Word and web list markup use as their own visible bullet text
        // instead of CSS-rendered "disc" list items. Seeing one open a plain
        // paragraph makes that paragraph a bulleted item and is discarded.
        private static readonly char[] LiteralBulletGlyphs = { '•', '·', '▪', '◦', '‣', '●' };

        // Word's sequential heading-style classes, in the order their markup
        // carries them. Matched as substrings so a class value like
        // "MsoHeading2" or "Heading2 List-Paragraph" both classify.
        private static readonly (string Marker, FormatKind Kind)[] WordHeadingStyleMarkers =
        {
            ("heading1", FormatKind.Heading1),
            ("heading2", FormatKind.Heading2),
            ("heading3", FormatKind.Heading3),
        };

        // Word records nested-list depth as points, indenting each level by
        // half an inch. Dividing by this constant turns the visible indent back
        // into a level that the editor's indent controls can persist.
        private const double PointsPerListIndentLevel = 36.0;

        private readonly List<FormatKind> _listStack = new();
        private readonly List<(FormatKind Kind, int Start)> _openInline = new();

        // Open valued-inline stacks keyed by kind.
        private readonly Dictionary<FormatKind, List<(int Start, string Hex)>> _openValuedInline = new();
        private readonly StringBuilder _output = new();
        private readonly List<FormatRun> _runs = new();

        // The open paragraph is finalized lazily because the block kind may only
        // be decided by markup (a Word list-start span) seen after the paragraph
        // has already opened.
        private int _paragraphIndentLevel;
        private FormatKind? _paragraphKind;
        private int _paragraphStart;
        private FormatKind? _pendingAlignmentKind;
        private int _pendingAlignmentStart;

        // Per-span style() classifications. Stack length always equals spans
        // currently open, with each entry listing the inline kinds that span
        // implied (empty for presentational spans). This keeps the span's close
        // tag closing exactly what it opened, independently of nesting.
        private readonly List<List<FormatKind>> _spanStyleStack = new();

        // Word list-start spans ("mso-list: ... ignore") precede each ordered
        // item's rendered number. These are latched text buffers because Word
        // bullet glyphs and numbers are ordinary text between tags, not
        // structured list markup. _listMarkerSpanNesting is -1 while no marker
        // span is open and counts nested spans beneath an open one otherwise.
        private readonly StringBuilder _listMarkerCapture = new();

        // A pending decision for a Word list paragraph awaiting its list-start
        // marker. Resolved when that marker span closes.
        private bool _listKindAwaitingMarker;
        /// <summary>
        /// -1 means no list-marker span is open; 0 means the marker span itself is open; a positive
        /// value counts spans nested beneath it. Only the close at depth 0 ends the capture, so a
        /// nested span's close cannot end it early.
        /// </summary>
        private int _listMarkerSpanNesting = -1;

        // A collapsed space is deferred until non-whitespace text arrives. This
        // prevents trailing indentation whitespace from a document that is
        // about to start a list from leaking into the paragraph text.
        private bool _consumingBulletMarkerGap;
        private bool _pendingSpace;

        public (string Text, IReadOnlyList<FormatRun> Runs) Scan(string html)
        {
            int index = 0;

            while (index < html.Length)
            {
                int tagStart = html.IndexOf('<', index);
                if (tagStart < 0)
                {
                    AppendText(html, index, html.Length);
                    break;
                }

                AppendText(html, index, tagStart);
                index = tagStart;

                if (TryConsumeComment(html, ref index))
                {
                    continue;
                }

                if (!TryConsumeTag(html, ref index, out string tagText))
                {
                    break;
                }

                (string name, bool isClosing) = ParseTagNameAndClosing(tagText);
                // Tags with no parsable name, such as "<!DOCTYPE" or "</>", are skipped silently.
                if (name.Length == 0)
                {
                    continue;
                }

                // Stylesheets and scripts wrap real document content when a
                // fragment is pasted as a full document, but their text is
                // markup rather than prose and would otherwise leak through.
                if (!isClosing && (name == "style" || name == "script"))
                {
                    SkipIgnoredElementBody(html, name, ref index);
                    continue;
                }

                HandleTag(name, isClosing, tagText);
            }

            // The open paragraph is finalized before the trailing newline is trimmed. Its run may
            // then end one past the text, and Normalize receives the final text to bound it.
            FinalizeParagraphIfPending();
            FinalizeAlignmentIfPending();
            TrimTrailingParagraphBreak();

            string text = _output.ToString();

            return (text, FormatRangeMath.Normalize(_runs, text));
        }

        private void HandleTag(string name, bool isClosing, string tagText)
        {
            switch (name)
            {
                case "strong" or "b":
                    HandleInlineTag(FormatKind.Bold, isClosing, tagText);
                    break;

                case "em" or "i":
                    HandleInlineTag(FormatKind.Italic, isClosing, tagText);
                    break;

                case "u":
                    HandleInlineTag(FormatKind.Underline, isClosing, tagText);
                    break;

                case "strike" or "del" or "s":
                    HandleInlineTag(FormatKind.Strikethrough, isClosing, tagText);
                    break;

                case "span":
                    HandleSpanTag(isClosing, tagText);
                    break;

                case "h1":
                    HandleHeadingTag(ReadH1Kind(tagText), isClosing, tagText);
                    break;

                case "h2":
                    HandleHeadingTag(FormatKind.Heading2, isClosing, tagText);
                    break;

                case "h3":
                    HandleHeadingTag(FormatKind.Heading3, isClosing, tagText);
                    break;

                case "h4" or "h5" or "h6":
                    // h4–h6 only break the line; the model has no heading kinds beyond three.
                    EmitParagraphBreakAndFinalize();
                    break;

                case "ul":
                    HandleListContainerTag(FormatKind.Bullet, isClosing);
                    break;

                case "ol":
                    HandleListContainerTag(FormatKind.Numbered, isClosing);
                    break;

                case "li":
                    HandleListItemTag(isClosing, tagText);
                    break;

                case "p":
                    HandleParagraphTag(isClosing, tagText);
                    break;

                case "div":
                    if (!isClosing)
                    {
                        HandleParagraphOrDivBreak();
                    }
                    break;

                case "br":
                    EmitParagraphBreakAndFinalize();
                    break;
            }
        }

        // <strong style="font-weight: normal"> style wins over the tag, so an
        // inline tag whose style declaration contradicts it (a plain "normal" or
        // numeric weight, or an explicit do-not-italicize) opens nothing. The
        // paired close is then a harmless unmatched close, which CloseInline drops.
        private void HandleInlineTag(FormatKind kind, bool isClosing, string tagText)
        {
            if (isClosing)
            {
                CloseInline(kind);
            }
            else if (!StyleContradicts(kind, tagText))
            {
                OpenInline(kind);
            }
        }

        private void HandleSpanTag(bool isClosing, string tagText)
        {
            // Marker-span bookkeeping runs before the style stack, and every span, including the
            // marker span, is also pushed and popped below. This keeps _spanStyleStack paired with
            // span tags.
            if (IsCapturingListMarker)
            {
                if (isClosing)
                {
                    if (_listMarkerSpanNesting > 0)
                    {
                        _listMarkerSpanNesting--;
                    }
                    else
                    {
                        EndListMarkerCapture();
                    }
                }
                else
                {
                    // A span nested inside an open list marker span.
                    _listMarkerSpanNesting++;
                }
            }
            else if (!isClosing && IsListMarkerSpan(tagText))
            {
                BeginListMarkerCapture();
            }

            if (isClosing)
            {
                // A close with no matching open span is ignored, which keeps the stack from
                // underflowing on stray closes.
                if (_spanStyleStack.Count == 0)
                {
                    return;
                }

                // The kinds are read from this span's own stack entry. So a span closes only what
                // it opened, even when inline tags crossed it in between.
                foreach (FormatKind kind in _spanStyleStack[^1])
                {
                    if (FormatKinds.IsValuedInline(kind))
                    {
                        CloseValuedInline(kind);
                    }
                    else
                    {
                        CloseInline(kind);
                    }
                }

                _spanStyleStack.RemoveAt(_spanStyleStack.Count - 1);
                return;
            }

            // Implied kinds are pushed before they are opened, but the order does not matter. Both
            // happen before any further text is emitted.
            List<FormatKind> implied = StyleImpliedInlineKinds(tagText);
            var pushed = new List<FormatKind>(implied);
            (string? foregroundHex, string? backgroundHex) = ResolveInlineColors(tagText);

            if (foregroundHex is not null)
            {
                OpenValuedInline(FormatKind.TextColor, foregroundHex);
                pushed.Add(FormatKind.TextColor);
            }

            if (backgroundHex is not null)
            {
                OpenValuedInline(FormatKind.Highlight, backgroundHex);
                pushed.Add(FormatKind.Highlight);
            }

            _spanStyleStack.Add(pushed);
            foreach (FormatKind kind in implied)
            {
                OpenInline(kind);
            }
        }

        private void OpenInline(FormatKind kind)
        {
            // Pending space is flushed first so a space that precedes the tag falls before the run
            // start, not inside it.
            FlushPendingSpace();
            _openInline.Add((kind, _output.Length));
        }

        private void CloseInline(FormatKind kind)
        {
            // Flushing before close puts a trailing space inside the run being closed.
            FlushPendingSpace();

            // Close the nearest open span of the same kind so values close by
            // pair lookup rather than by declaration order.
            for (int i = _openInline.Count - 1; i >= 0; i--)
            {
                if (_openInline[i].Kind != kind)
                {
                    continue;
                }

                int start = _openInline[i].Start;
                _openInline.RemoveAt(i);

                int length = _output.Length - start;
                // Empty ranges are dropped, so a tag pair with no text between produces no run.
                if (length > 0)
                {
                    _runs.Add(new FormatRun(kind, start, length, 0));
                }

                return;
            }
        }

        // Valued inline spans can nest, so every open span of a kind is kept in
        // order. The tail span extends while text is still being emitted; when a
        // nested value opens, the outer value is closed at its current length.
        private void OpenValuedInline(FormatKind kind, string colorHex)
        {
            FlushPendingSpace();

            if (!_openValuedInline.TryGetValue(kind, out List<(int Start, string Hex)>? spans))
            {
                spans = new List<(int Start, string Hex)>();
                _openValuedInline.Add(kind, spans);
            }

            // The outer colour is cut at the current offset, so the inner one takes over.
            // CloseValuedInline later restarts the outer colour from the inner close. For red 0–10
            // containing blue 3–6, the runs are red 0–3, blue 3–6, red 6–10.
            if (spans.Count > 0)
            {
                AddValuedInlineRun(kind, spans[^1], _output.Length);
            }

            spans.Add((_output.Length, colorHex));
        }

        private void CloseValuedInline(FormatKind kind)
        {
            FlushPendingSpace();

            if (!_openValuedInline.TryGetValue(kind, out List<(int Start, string Hex)>? spans) || spans.Count == 0)
            {
                return;
            }

            AddValuedInlineRun(kind, spans[^1], _output.Length);
            spans.RemoveAt(spans.Count - 1);

            if (spans.Count == 0)
            {
                _openValuedInline.Remove(kind);
            }
            else
            {
                // The outer span resumes at the current offset. Its earlier portion was already
                // emitted when the nested span opened.
                spans[^1] = (_output.Length, spans[^1].Hex);
            }
        }

        private void AddValuedInlineRun(FormatKind kind, (int Start, string Hex) open, int end)
        {
            int length = end - open.Start;
            if (length > 0)
            {
                _runs.Add(new FormatRun(kind, open.Start, length, 0) { ColorHex = open.Hex });
            }
        }

        private void HandleHeadingTag(FormatKind kind, bool isClosing, string tagText)
        {
            // Both open and close tags break, so heading text never shares a line with surrounding
            // content.
            EmitParagraphBreakAndFinalize();

            if (isClosing)
            {
                return;
            }

            // The heading overrides any pending kind because the break above already finalized it.
            _paragraphKind = kind;
            _paragraphIndentLevel = 0;
            _paragraphStart = _output.Length;
            ArmAlignmentIfStyled(tagText);
        }

        // Word Online paste can represent the primary title style as a
        // title-classed H1 instead of MsoTitle on a paragraph.
        private static FormatKind ReadH1Kind(string tagText) =>
            string.Equals(
                ExtractAttributeValue(tagText, "data-elvoro-kind"),
                "title",
                StringComparison.OrdinalIgnoreCase)
                ? FormatKind.Title
                : FormatKind.Heading1;

        private void HandleListContainerTag(FormatKind kind, bool isClosing)
        {
            if (!isClosing)
            {
                _listStack.Add(kind);
                return;
            }

            if (_listStack.Count == 0)
            {
                return;
            }

            // The last item's zero-width paragraph would otherwise linger as a
            // stray run over the newline this break contributes.
            EmitParagraphBreakAndFinalize();
            _listStack.RemoveAt(_listStack.Count - 1);
        }

        private void HandleListItemTag(bool isClosing, string tagText)
        {
            EmitParagraphBreakAndFinalize();

            // A <li> outside any list still breaks the line but stays unclassified.
            if (isClosing || _listStack.Count == 0)
            {
                return;
            }

            // The item may carry no text of its own (nested-list wrappers) and
            // its zero-width paragraph is harmless to keep; the overlay validator
            // ignores zero-length runs.
            _paragraphKind = _listStack[^1];
            // Nesting depth becomes the indent level: a top-level list item gets 0.
            _paragraphIndentLevel = _listStack.Count - 1;
            _paragraphStart = _output.Length;
            ArmAlignmentIfStyled(tagText);
        }

        // The implicit break behind an open paragraph or division. A following
        // paragraph or division tag is redundant while the current classified
        // paragraph is still empty.
        private void HandleParagraphOrDivBreak()
        {
            // A paragraph already classified but still empty, such as a Word heading or list item,
            // would otherwise be split off by a redundant <p> or <div>, leaving its text
            // unclassified.
            if (_paragraphKind is not null && _output.Length == _paragraphStart)
            {
                return;
            }

            EmitParagraphBreakAndFinalize();
        }

        private void HandleParagraphTag(bool isClosing, string tagText)
        {
            HandleParagraphOrDivBreak();

            if (isClosing)
            {
                return;
            }

            // The latch from a previous Word list paragraph is cleared so a marker span in a plain
            // paragraph cannot reclassify it.
            _listKindAwaitingMarker = false;

            // The heading class wins over mso-list. A paragraph is never both heading and list.
            if (ReadWordHeadingKind(tagText) is FormatKind headingKind)
            {
                ArmWordHeadingParagraph(headingKind);
            }
            else
            {
                ArmWordListParagraphIfStyled(tagText);
            }

            ArmAlignmentIfStyled(tagText);
        }

        // Word documents classify headings through the paragraph's MsoTitle /
        // MsoHeadingN class. The class is read from the element; when the
        // attribute is absent, Word's mso-style-name declaration is consulted.
        private void ArmWordHeadingParagraph(FormatKind headingKind)
        {
            _paragraphKind = headingKind;
            _paragraphIndentLevel = 0;
            _paragraphStart = _output.Length;
        }

        private static FormatKind? ReadWordHeadingKind(string tagText)
        {
            string styleName = NormalizeStyleMarker(ExtractAttributeValue(tagText, "class"));
            if (styleName.Length == 0)
            {
                styleName = NormalizeStyleMarker(ReadStyleDeclaration(ExtractAttributeValue(tagText, "style"), "mso-style-name"));
            }

            if (styleName.Length == 0)
            {
                return null;
            }

            // "title" and "msotitle" are checked as exact matches before the heading substrings.
            // Normalization strips everything but letters and digits, so "Mso-Title" also matches.
            if (styleName == "title" || styleName == "msotitle")
            {
                return FormatKind.Title;
            }

            // The markers are tried in order, so a class containing both "heading1" and "heading2"
            // resolves to HeadingOne. "heading10" would also match "heading1".
            foreach ((string marker, FormatKind kind) in WordHeadingStyleMarkers)
            {
                if (styleName.Contains(marker, StringComparison.Ordinal))
                {
                    return kind;
                }
            }

            return null;
        }

        private static string NormalizeStyleMarker(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            var normalized = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    normalized.Append(char.ToLowerInvariant(c));
                }
            }

            return normalized.ToString();
        }

        // Word and its web exports record list state as an mso-list style,
        // e.g. "mso-list: l0 level2 lfo1". When the declaration names no level,
        // the paragraph's margin-left is read as the indent instead.
        private void ArmWordListParagraphIfStyled(string tagText)
        {
            if (ReadWordListLevel(ExtractAttributeValue(tagText, "style")) is not int level)
            {
                return;
            }

            // The item starts as bulleted; EndListMarkerCapture may switch it to numbered once the
            // marker span closes.
            _paragraphKind = FormatKind.Bullet;
            _paragraphIndentLevel = level;
            _paragraphStart = _output.Length;
            _listKindAwaitingMarker = true;
        }

        private static int? ReadWordListLevel(string? style)
        {
            string? declaration = ReadStyleDeclaration(style, "mso-list");
            return declaration is null
                ? null
                : ReadLevelToken(declaration) ?? ReadIndentedListLevel(style);
        }

        // mso-list lines name the deepest matching level of the item's list
        // definition, e.g. "level2"; level1 is the root.
        private static int? ReadLevelToken(string declaration)
        {
            int marker = declaration.IndexOf("level", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                return null;
            }

            int digitsStart = marker + "level".Length;
            int digitsEnd = digitsStart;
            while (digitsEnd < declaration.Length && char.IsAsciiDigit(declaration[digitsEnd]))
            {
                digitsEnd++;
            }

            return digitsEnd > digitsStart
                && int.TryParse(declaration.AsSpan(digitsStart, digitsEnd - digitsStart), out int level)
                    ? Math.Max(0, level - 1)
                    : null;
        }

        private static int ReadIndentedListLevel(string? style)
        {
            string? declaration = ReadStyleDeclaration(style, "margin-left");
            if (declaration is null)
            {
                return 0;
            }

            string value = declaration.Trim();
            int digitsEnd = 0;
            while (digitsEnd < value.Length && (char.IsAsciiDigit(value[digitsEnd]) || value[digitsEnd] == '.'))
            {
                digitsEnd++;
            }

            return digitsEnd > 0
                && double.TryParse(
                    value.AsSpan(0, digitsEnd),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out double points)
                    ? Math.Max(0, (int)Math.Round(points / PointsPerListIndentLevel) - 1)
                    : 0;
        }

        private static string? ReadStyleDeclaration(string? style, string declarationName)
        {
            if (style is null)
            {
                return null;
            }

            // This is a substring search and takes the first occurrence. Looking up "mso-list" can
            // therefore hit an earlier "mso-list-..." name, and "margin-left" could match inside
            // "mso-margin-left-alt".
            int name = style.IndexOf(declarationName, StringComparison.OrdinalIgnoreCase);
            if (name < 0)
            {
                return null;
            }

            int colon = style.IndexOf(':', name + declarationName.Length);
            if (colon < 0)
            {
                return null;
            }

            int semicolon = style.IndexOf(';', colon + 1);
            // Without a ';' the value runs to the end of the attribute.
            return (semicolon < 0 ? style[(colon + 1)..] : style[(colon + 1)..semicolon]).Trim();
        }

        private void EmitParagraphBreakAndFinalize()
        {
            FinalizeParagraphIfPending();
            FinalizeAlignmentIfPending();
            EmitParagraphBreak();
        }

        private void FinalizeParagraphIfPending()
        {
            if (_paragraphKind is not FormatKind kind)
            {
                return;
            }

            // The run may have zero length for an empty item. A zero-width run is still added
            // here, and Normalize receives it.
            int length = _output.Length - _paragraphStart;
            _runs.Add(new FormatRun(kind, _paragraphStart, length, _paragraphIndentLevel));
            _paragraphKind = null;
            _paragraphIndentLevel = 0;
        }

        private void ArmAlignmentIfStyled(string tagText)
        {
            if (ResolveAlignmentFromStyle(tagText) is FormatKind kind)
            {
                _pendingAlignmentKind = kind;
                _pendingAlignmentStart = _output.Length;
            }
        }

        private void FinalizeAlignmentIfPending()
        {
            if (_pendingAlignmentKind is not FormatKind kind)
            {
                return;
            }

            int length = _output.Length - _pendingAlignmentStart;
            _runs.Add(new FormatRun(kind, _pendingAlignmentStart, length, 0));
            _pendingAlignmentKind = null;
        }

        private static FormatKind? ResolveAlignmentFromStyle(string tagText)
        {
            string? style = ExtractAttributeValue(tagText, "style");
            if (string.IsNullOrEmpty(style))
            {
                return null;
            }

            foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                string name = declaration[..colon].Trim().ToLowerInvariant();
                if (name != "text-align")
                {
                    continue;
                }

                string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();
                return value switch
                {
                    "center" => FormatKind.AlignCenter,
                    "right" => FormatKind.AlignRight,
                    "justify" => FormatKind.AlignJustify,
                    _ => null,
                };
            }

            return null;
        }

        private void EmitParagraphBreak()
        {
            // A deferred space is discarded at a break, so lines never end with a space.
            _pendingSpace = false;

            // Breaks collapse: consecutive block tags never produce blank lines, and no newline
            // precedes the first text.
            if (_output.Length > 0 && _output[^1] != '\n')
            {
                _output.Append('\n');
            }
        }

        private void TrimTrailingParagraphBreak()
        {
            if (_output.Length > 0 && _output[^1] == '\n')
            {
                // Only one trailing newline can exist because EmitParagraphBreak never doubles
                // them.
                _output.Length -= 1;
            }
        }

        private void AppendText(string html, int from, int to)
        {
            int index = from;

            while (index < to)
            {
                int entityStart = html.IndexOf('&', index, to - index);
                if (entityStart < 0)
                {
                    AppendPlain(html, index, to);
                    return;
                }

                AppendPlain(html, index, entityStart);

                if (DecodeEntityAt(html, entityStart, to) is (string decoded, int consumed))
                {
                    foreach (char c in decoded)
                    {
                        AppendChar(c);
                    }

                    index = entityStart + consumed;
                }
                else
                {
                    AppendChar('&');
                    index = entityStart + 1;
                }
            }
        }

        private void AppendPlain(string html, int from, int to)
        {
            for (int i = from; i < to; i++)
            {
                AppendChar(html[i]);
            }
        }

        private void AppendChar(char c)
        {
            // While a marker span is open, every character goes to the capture buffer, including
            // whitespace. The glyph or number never reaches the output, and the space logic below
            // never sees it.
            if (IsCapturingListMarker)
            {
                _listMarkerCapture.Append(c);
                return;
            }

            if (char.IsWhiteSpace(c))
            {
                // After a literal bullet glyph, whitespace is swallowed until the first real
                // character of the item.
                if (_consumingBulletMarkerGap)
                {
                    return;
                }

                // Leading whitespace at the start of output or of a line is never kept. Runs of whitespace
                // collapse into one deferred space.
                if (_output.Length > 0 && _output[^1] != '\n')
                {
                    _pendingSpace = true;
                }
                return;
            }

            _consumingBulletMarkerGap = false;
            if (TryBeginLiteralBulletParagraph(c))
            {
                return;
            }

            FlushPendingSpace();
            _output.Append(c);
        }

        // Word emits list-start spans with an mso-list style marked "ignore"
        // while embedding the literal bullet or number glyph. Both are markup;
        // the glyph is held in this capture and used to classify the item.
        private bool IsCapturingListMarker => _listMarkerSpanNesting >= 0;

        private static bool IsListMarkerSpan(string tagText)
        {
            string? style = ExtractAttributeValue(tagText, "style");
            return style is not null
                && style.Contains("mso-list", StringComparison.OrdinalIgnoreCase)
                && style.Contains("ignore", StringComparison.OrdinalIgnoreCase);
        }

        private void BeginListMarkerCapture()
        {
            _listMarkerSpanNesting = 0;
            _listMarkerCapture.Clear();
        }

        private void EndListMarkerCapture()
        {
            // Word renders ordered items with a number glyph and bullets with a
            // symbol font's bullet. A latched glyph decides an item still
            // awaiting its kind; the visible marker itself is always dropped.
            if (_listKindAwaitingMarker && _listMarkerCapture.ToString().Any(char.IsAsciiDigit))
            {
                _paragraphKind = FormatKind.Numbered;
            }

            _listKindAwaitingMarker = false;
            _listMarkerCapture.Clear();
            _listMarkerSpanNesting = -1;
            // The separator Word puts after the marker glyph would otherwise become a leading
            // space on the item text.
            _pendingSpace = false;
        }

        private bool TryBeginLiteralBulletParagraph(char c)
        {
            // The glyph counts as a bullet only in an unclassified paragraph at the start of a
            // line. Elsewhere it is ordinary text.
            if (_paragraphKind is not null)
            {
                return false;
            }

            if (!Array.Exists(LiteralBulletGlyphs, glyph => glyph == c))
            {
                return false;
            }

            // A glyph in mid-line stays as text.
            if (_output.Length > 0 && _output[^1] != '\n')
            {
                return false;
            }

            _paragraphKind = FormatKind.Bullet;
            _paragraphIndentLevel = 0;
            _paragraphStart = _output.Length;
            // The space before the glyph is dropped, so the item starts exactly at
            // _paragraphStart.
            _pendingSpace = false;
            _consumingBulletMarkerGap = true;
            return true;
        }

        private void FlushPendingSpace()
        {
            if (!_pendingSpace)
            {
                return;
            }

            _output.Append(' ');
            _pendingSpace = false;
        }

        private static (string Decoded, int Consumed)? DecodeEntityAt(string html, int at, int limit)
        {
            // The window spans '&', up to MaxEntityBodyLength body chars and ';'. It is also
            // clamped to the text run's end so a ';' beyond the next tag is never matched. For
            // example, at=10 gives at most index 24 (exclusive).
            int window = Math.Min(limit, Math.Min(html.Length, at + MaxEntityBodyLength + 2));
            int terminator = -1;
            for (int i = at + 1; i < window; i++)
            {
                if (html[i] == ';')
                {
                    terminator = i;
                    break;
                }
            }

            if (terminator < 0)
            {
                return null;
            }

            string? decoded = DecodeEntityBody(html[(at + 1)..terminator]);
            // Consumed counts '&' through ';' inclusive. For "&amp;" at 10 with ';' at 14, that is
            // 5.
            return decoded is not null ? (decoded, terminator - at + 1) : null;
        }

        // Clipboard HTML carries named entities and numeric character
        // references. An unknown entity returns null and is emitted literally.
        private static string? DecodeEntityBody(string body)
        {
            return body switch
            {
                "amp" => "&",
                "lt" => "<",
                "gt" => ">",
                "quot" => "\"",
                "#39" or "apos" => "'",
                "nbsp" => " ",
                _ => DecodeNumericEntityBody(body),
            };
        }

        private static string? DecodeNumericEntityBody(string body)
        {
            if (body.Length < 2 || body[0] != '#')
            {
                return null;
            }

            // "&#x;" leaves empty digits and is rejected below. A negative decimal like "#-5"
            // parses, but the range check drops it.
            bool hex = char.ToLowerInvariant(body[1]) == 'x';
            string digits = hex ? body[2..] : body[1..];
            NumberStyles style = hex ? NumberStyles.HexNumber : NumberStyles.Integer;
            if (digits.Length == 0 || !int.TryParse(digits, style, CultureInfo.InvariantCulture, out int scalar))
            {
                return null;
            }

            // A lone surrogate is decodable as a number but cannot form a valid
            // UTF-16 string, so it is left as literal text.
            return scalar < 0 || scalar > 0x10FFFF || scalar is >= SurrogateRangeStart and <= SurrogateRangeEnd
                ? null
                : char.ConvertFromUtf32(scalar);
        }

        private static bool TryConsumeComment(string html, ref int index)
        {
            const string Open = "<!--";

            if (index + Open.Length > html.Length
                || string.CompareOrdinal(html, index, Open, 0, Open.Length) != 0)
            {
                return false;
            }

            int end = html.IndexOf("-->", index + Open.Length, StringComparison.Ordinal);
            // An unterminated comment swallows the rest of the input.
            index = end < 0 ? html.Length : end + "-->".Length;
            return true;
        }

        private static bool TryConsumeTag(string html, ref int index, out string tagText)
        {
            int contentStart = index + 1;
            int cursor = contentStart;
            char quote = '\0';

            while (cursor < html.Length)
            {
                char c = html[cursor];

                // A '>' inside a quoted attribute value does not end the tag. The quote closes
                // only on the same character that opened it.
                if (quote != '\0')
                {
                    if (c == quote)
                    {
                        quote = '\0';
                    }
                    cursor++;
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                    cursor++;
                }
                else if (c == '>')
                {
                    break;
                }
                else
                {
                    cursor++;
                }
            }

            // An unterminated '<' ends scanning entirely. Scan breaks on false, so trailing text
            // after a lone '<' is dropped instead of emitted.
            if (cursor >= html.Length)
            {
                tagText = string.Empty;
                index = html.Length;
                return false;
            }

            tagText = html[contentStart..cursor];
            index = cursor + 1;
            return true;
        }

        private static (string Name, bool IsClosing) ParseTagNameAndClosing(string tagText)
        {
            // A self-closing tag such as "br/" still parses with the name "br". The name stops at
            // the first character that is not a name character.
            bool isClosing = tagText.Length > 0 && tagText[0] == '/';
            int nameStart = isClosing ? 1 : 0;

            while (nameStart < tagText.Length && char.IsWhiteSpace(tagText[nameStart]))
            {
                nameStart++;
            }

            int nameEnd = nameStart;
            while (nameEnd < tagText.Length && IsTagNameChar(tagText[nameEnd]))
            {
                nameEnd++;
            }

            return (tagText[nameStart..nameEnd].ToLowerInvariant(), isClosing);
        }

        private static bool IsTagNameChar(char c) =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == ':';

        private static List<FormatKind> StyleImpliedInlineKinds(string tagText) =>
            ParseStyleDeclarations(ExtractAttributeValue(tagText, "style")).Present;

        private static bool StyleContradicts(FormatKind kind, string tagText) =>
            ParseStyleDeclarations(ExtractAttributeValue(tagText, "style")).Absent.Contains(kind);

        private static StyleDeclarations ParseStyleDeclarations(string? style)
        {
            var present = new List<FormatKind>();
            var absent = new List<FormatKind>();

            if (string.IsNullOrEmpty(style))
            {
                return new StyleDeclarations(present, absent);
            }

            foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                string name = declaration[..colon].Trim().ToLowerInvariant();
                string value = declaration[(colon + 1)..].Trim().ToLowerInvariant();

                switch (name)
                {
                    case "font-weight":
                        // Bold is the "bold"/"bolder" keyword or a numeric weight
                        // of 700 and up; "normal"/"lighter" and lower numbers are
                        // absent (a contradiction over the inline tag, not bold).
                        if (value is "bold" or "bolder" || (int.TryParse(value, out int weight) && weight >= 700))
                        {
                            AddOnce(present, FormatKind.Bold);
                        }
                        else if (value is "normal" or "lighter" || int.TryParse(value, out _))
                        {
                            AddOnce(absent, FormatKind.Bold);
                        }
                        break;

                    case "font-style":
                        if (value is "italic" or "oblique")
                        {
                            AddOnce(present, FormatKind.Italic);
                        }
                        else if (value == "normal")
                        {
                            AddOnce(absent, FormatKind.Italic);
                        }
                        break;

                    case "text-decoration" or "text-decoration-line":
                        // "none" contradicts both decorations at once. A <u> or <s> carrying it
                        // opens nothing.
                        if (value == "none")
                        {
                            AddOnce(absent, FormatKind.Underline);
                            AddOnce(absent, FormatKind.Strikethrough);
                            break;
                        }

                        string[] tokens = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (tokens.Contains("underline"))
                        {
                            AddOnce(present, FormatKind.Underline);
                        }
                        if (tokens.Contains("line-through"))
                        {
                            AddOnce(present, FormatKind.Strikethrough);
                        }
                        break;
                }
            }

            return new StyleDeclarations(present, absent);
        }

        private static void AddOnce(List<FormatKind> kinds, FormatKind kind)
        {
            if (!kinds.Contains(kind))
            {
                kinds.Add(kind);
            }
        }

        // Foreground/background colors from a span style attribute.
        private static (string? Foreground, string? Background) ResolveInlineColors(string tagText)
        {
            string? style = ExtractAttributeValue(tagText, "style");
            if (string.IsNullOrEmpty(style))
            {
                return (null, null);
            }

            string? foreground = null;
            string? background = null;

            foreach (string declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0)
                {
                    continue;
                }

                string name = declaration[..colon].Trim().ToLowerInvariant();
                string value = declaration[(colon + 1)..].Trim();

                // A later declaration of the same property overrides an earlier one, in line with
                // CSS cascade order within one attribute.
                if (name == "color" && TryParseCssColor(value, out string fg))
                {
                    foreground = fg;
                }
                else if (name == "background-color" && TryParseCssColor(value, out string bg))
                {
                    background = bg;
                }
            }

            return (foreground, background);
        }

        private static bool TryParseCssColor(string value, out string hex)
        {
            hex = string.Empty;

            if (value.StartsWith('#'))
            {
                string digits = value[1..];
                if (digits.Length == 6 && digits.All(Uri.IsHexDigit))
                {
                    // Colours are normalized to "#RRGGBB" uppercase, so "#abc" becomes "#AABBCC"
                    // below.
                    hex = "#" + digits.ToUpperInvariant();
                    return true;
                }
                if (digits.Length == 3 && digits.All(Uri.IsHexDigit))
                {
                    hex = "#" + string.Concat(digits.Select(c => new string(c, 2))).ToUpperInvariant();
                    return true;
                }
                return false;
            }

            if ((value.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase)
                 || value.StartsWith("rgba(", StringComparison.OrdinalIgnoreCase)) && value.EndsWith(')'))
            {
                int open = value.IndexOf('(');
                string[] parts = value[(open + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
                // Channels must be integer 0–255. Percentages, decimals or space-separated syntax
                // fail byte.TryParse and drop the colour. Any alpha part is ignored.
                if (parts.Length >= 3
                    && byte.TryParse(parts[0], out byte r)
                    && byte.TryParse(parts[1], out byte g)
                    && byte.TryParse(parts[2], out byte b))
                {
                    hex = $"#{r:X2}{g:X2}{b:X2}";
                    return true;
                }
            }

            return false;
        }

        private static string? ExtractAttributeValue(string tagText, string attributeName)
        {
            int searchFrom = 0;

            while (true)
            {
                int index = tagText.IndexOf(attributeName, searchFrom, StringComparison.OrdinalIgnoreCase);
                if (index < 0)
                {
                    return null;
                }

                // The match must begin a word and be followed by '='. This stops "class" from
                // matching inside "subclass" or in a quoted value without '='. Only the first such
                // match is used.
                bool wordStart = index == 0 || char.IsWhiteSpace(tagText[index - 1]);
                int after = index + attributeName.Length;
                while (after < tagText.Length && char.IsWhiteSpace(tagText[after]))
                {
                    after++;
                }

                // `keyword=` rules out the attribute name appearing inside
                // another attribute's value or as plain content text.
                if (wordStart && after < tagText.Length && tagText[after] == '=')
                {
                    after++;
                    while (after < tagText.Length && char.IsWhiteSpace(tagText[after]))
                    {
                        after++;
                    }

                    if (after >= tagText.Length)
                    {
                        return null;
                    }

                    char quote = tagText[after];
                    if (quote == '"' || quote == '\'')
                    {
                        int end = tagText.IndexOf(quote, after + 1);
                        // An unterminated quoted value yields null, as if the attribute were
                        // absent.
                        return end < 0 ? null : tagText[(after + 1)..end];
                    }

                    int start = after;
                    while (after < tagText.Length && !char.IsWhiteSpace(tagText[after]))
                    {
                        after++;
                    }

                    return tagText[start..after];
                }

                searchFrom = index + attributeName.Length;
            }
        }

        private static void SkipIgnoredElementBody(string html, string elementName, ref int index)
        {
            // Matching a prefix like "</style" also accepts "</styles"; the search is plain text.
            string close = "</" + elementName;
            // The body is skipped to the first matching close, so a "</style" inside a script
            // string also ends it. A missing close discards everything after the open tag.
            int end = html.IndexOf(close, index, StringComparison.OrdinalIgnoreCase);
            if (end < 0)
            {
                index = html.Length;
                return;
            }

            int tagEnd = html.IndexOf('>', end);
            index = tagEnd < 0 ? html.Length : tagEnd + 1;
        }

        private readonly record struct StyleDeclarations(List<FormatKind> Present, List<FormatKind> Absent);
    }
}
