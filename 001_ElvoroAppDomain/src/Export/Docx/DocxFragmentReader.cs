/*
 * Turns a Word (OOXML) document stream into plain text plus a list of FormatRun spans. ReadBody
 * opens the package, copying a non-seekable stream into memory first, and walks the body's
 * top-level paragraphs. For each paragraph it concatenates the text of its runs while recording
 * bold, italic, strikethrough and underline spans for each run, then adds heading, list and
 * alignment spans that cover the whole paragraph. Each paragraph's runs pass through
 * FormatRangeMath.Normalize against that paragraph's text. ReadFragment then joins the paragraphs
 * with '\n', shifting each run by its paragraph's offset and normalizing again.
 */
namespace Elvoro.AppDomain.Export.Docx
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Wordprocessing;

    using Elvoro.Core.Text;
    using Elvoro.VisualCore.Text;

    /// <summary>
    /// Reads a Elvoro DOCX back into one fragment: the visible paragraph text
    /// and its <see cref="FormatRun"/> list.
    /// </summary>
    public static class DocxFragmentReader
    {
        /// <summary>
        /// Semantic heading styles, as OOXML built-in style ids. Documents
        /// exported by word processors localize the <em>id</em> while the
        /// <em>name</em> stays English, so names are tried as well.
        /// </summary>
        static readonly Dictionary<string, FormatKind> HeadingStyleIds =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["Title"] = FormatKind.Title,
                ["Heading1"] = FormatKind.Heading1,
                ["Heading2"] = FormatKind.Heading2,
                ["Heading3"] = FormatKind.Heading3,
            };

        /// <summary>
        /// Reads the fragment, or <c>null</c> when the stream is not a readable
        /// DOCX — a foreign document dropped onto the editor. A docx that reads
        /// but holds no paragraphs gives the empty fragment, not <c>null</c>:
        /// that is an intentional clear.
        /// </summary>
        public static (string Text, IReadOnlyList<FormatRun> Runs)? ReadFragment(Stream docxStream)
        {
            // ReadBody's null means the stream could not be read at all. The table count it also
            // returns is dropped here.
            DocxReadBody? body = ReadBody(docxStream);
            return body == null ? null : JoinParagraphs(body.Paragraphs);
        }

        /// <summary>
        /// Body paragraphs and table count.
        /// </summary>
        internal static DocxReadBody? ReadBody(Stream docxStream)
        {
            // A null stream throws before the try block, so it is never turned into a null result.
            ArgumentNullException.ThrowIfNull(docxStream);
            // The bare catch maps any failure while opening or walking the package to null,
            // including a stream that is not a zip package.
            try
            {
                using MemoryStream? seekable = docxStream.CanSeek ? null : CopyToSeekableStream(docxStream);
                using WordprocessingDocument document = WordprocessingDocument.Open(seekable ?? docxStream, false);
                // A package that opens but lacks a main part, document or body yields
                // DocxReadBody.Empty rather than null.
                MainDocumentPart? part = document.MainDocumentPart;
                Body? body = part?.Document?.Body;
                if (body == null)
                    return DocxReadBody.Empty;
                // Tables are counted through Descendants, so nested tables count too. Their
                // paragraphs are not read, because only direct body children are walked.
                return new DocxReadBody(
                    ReadBodyParagraphs(body, part?.NumberingDefinitionsPart?.Numbering, part?.StyleDefinitionsPart?.Styles),
                    body.Descendants<Table>().Count());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Opening a package needs random access. The copy is rewound so reading starts at its
        /// first byte, and the caller's using disposes it.
        /// </summary>
        static MemoryStream CopyToSeekableStream(Stream source)
        {
            MemoryStream copy = new();
            source.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        static IReadOnlyList<DocxReadParagraph> ReadBodyParagraphs(
            Body body,
            Numbering? numbering,
            Styles? styles)
        {
            List<DocxReadParagraph> paragraphs = new();
            // Elements yields only direct children, so paragraphs inside tables or other
            // containers are skipped.
            foreach (Paragraph paragraph in body.Elements<Paragraph>())
            {
                StringBuilder builder = new();
                List<FormatRun> runs = new();
                // The heading kind returned here is stored on the paragraph alongside its runs.
                FormatKind? heading = AppendParagraph(builder, runs, paragraph, numbering, styles);
                string raw = builder.ToString();
                // A whitespace-only paragraph becomes empty. Its runs were measured against the
                // raw text, and Normalize then receives the empty text.
                string text = string.IsNullOrWhiteSpace(raw) ? string.Empty : raw;
                paragraphs.Add(new DocxReadParagraph(
                    text,
                    FormatRangeMath.Normalize(runs, text),
                    heading));
            }
            return paragraphs;
        }

        static (string Text, IReadOnlyList<FormatRun> Runs) JoinParagraphs(
            IReadOnlyList<DocxReadParagraph> paragraphs)
        {
            StringBuilder builder = new();
            List<FormatRun> runs = new();
            for (int index = 0; index < paragraphs.Count; index++)
            {
                // The separator goes only between paragraphs, so N paragraphs give N-1 newlines,
                // and empty paragraphs still keep their line. Paragraphs "Ab", "" and "C" give
                // "Ab\n\nC", and a run at Start 0 in "C" moves to 4.
                if (index > 0)
                    builder.Append('\n');
                DocxReadParagraph paragraph = paragraphs[index];
                // The offset is taken after the separator, so shifted starts point at the
                // paragraph's own first character.
                int start = builder.Length;
                builder.Append(paragraph.Text);
                // The record copy changes only Start; length and level stay as they were.
                runs.AddRange(paragraph.Runs.Select(run => run with { Start = run.Start + start }));
            }
            string joined = builder.ToString();
            return (joined, FormatRangeMath.Normalize(runs, joined));
        }

        static FormatKind? AppendParagraph(
            StringBuilder output,
            List<FormatRun> runs,
            Paragraph paragraph,
            Numbering? numbering,
            Styles? styles)
        {
            int start = output.Length;
            ParagraphProperties? properties = paragraph.ParagraphProperties;

            // A real OOXML outline level wins; style-id/name recognition serves
            // documents whose styles carry no outline level in their definition.
            int? outline = properties?.OutlineLevel?.Val?.Value;
            // An outline level of 0 to 2 maps to Heading1 to Heading3 (0 becomes level 1). A
            // missing or deeper level falls back to the style lookup, which is the only path that
            // yields Title.
            FormatKind? heading = outline is >= 0 and <= 2
                ? HeadingKindFromLevel(outline.Value + 1)
                : HeadingKindFromStyle(properties?.ParagraphStyleId?.Val?.Value, styles);

            (FormatKind? ListMarker, int Level) list = ResolveListKind(properties?.NumberingProperties, numbering);
            FormatKind? alignment = AlignmentFromJustification(properties?.Justification?.Val?.Value);

            // Descendants also reaches runs nested in wrappers such as hyperlinks, taking them in
            // document order.
            foreach (Run run in paragraph.Descendants<Run>())
                AppendRun(output, runs, run);

            // Paragraph-level spans cover everything this paragraph appended, and they are added
            // even when that length is zero.
            int spanLength = output.Length - start;
            if (heading != null)
                runs.Add(new FormatRun(heading.Value, start, spanLength, 0));
            if (list.ListMarker != null)
                runs.Add(new FormatRun(list.ListMarker.Value, start, spanLength, list.Level));
            if (alignment != null)
                runs.Add(new FormatRun(alignment.Value, start, spanLength, 0));
            return heading;
        }

        static void AppendRun(StringBuilder output, List<FormatRun> runs, Run run)
        {
            int start = output.Length;
            // Only text, tab and soft-break children add characters. Page breaks, fields and
            // drawings add nothing.
            foreach (OpenXmlElement child in run.ChildElements)
            {
                switch (child)
                {
                    case Text text:
                        output.Append(text.Text);
                        break;
                    case TabChar:
                        output.Append('\t');
                        break;
                    case Break lineBreak when IsSoftLineBreak(lineBreak):
                        output.Append('\n');
                        break;
                }
            }
            int spanLength = output.Length - start;
            // A run that added no characters records no format spans.
            if (spanLength == 0)
                return;

            RunProperties? properties = run.RunProperties;
            if (IsOn(properties?.Bold))
                runs.Add(new FormatRun(FormatKind.Bold, start, spanLength, 0));
            if (IsOn(properties?.Italic))
                runs.Add(new FormatRun(FormatKind.Italic, start, spanLength, 0));
            if (IsOn(properties?.Strike))
                runs.Add(new FormatRun(FormatKind.Strikethrough, start, spanLength, 0));
            UnderlineValues? underline = properties?.Underline?.Val?.Value;
            // Any underline style other than None counts, including double or dotted underlines.
            if (underline != null && underline != UnderlineValues.None)
                runs.Add(new FormatRun(FormatKind.Underline, start, spanLength, 0));
        }

        static bool IsSoftLineBreak(Break lineBreak)
        {
            BreakValues? type = lineBreak.Type?.Value;
            // A break with no type, or of type textWrapping, is a line break; page and column
            // breaks are skipped.
            return type == null || type == BreakValues.TextWrapping;
        }

        /// <summary>
        /// An OOXML toggle is on when the element is present without a val, and off when val is
        /// false. So &lt;w:b/&gt; is on and &lt;w:b w:val="0"/&gt; is off.
        /// </summary>
        static bool IsOn(OnOffType? toggle) => toggle != null && (toggle.Val?.Value ?? true);

        static FormatKind? HeadingKindFromStyle(string? styleId, Styles? styles)
        {
            if (styleId == null)
                return null;
            // The fast path matches built-in ids directly, ignoring case, before any style table
            // is built.
            if (HeadingStyleIds.TryGetValue(styleId, out FormatKind direct))
                return direct;
            if (styles == null)
                return null;

            // Ids that differ only in case collapse into one entry that keeps the first style
            // seen.
            Dictionary<string, Style> stylesById = styles.Elements<Style>()
                .Where(style => style.StyleId?.Value != null)
                .GroupBy(style => style.StyleId!.Value!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
            // Walks the basedOn chain. The visited set ends cycles, and an id with no style ends
            // the walk. For example, "CustomH" based on "Heading2" with no matching name or
            // outline goes on to "Heading2", which matches.
            for (
                string? cursor = styleId;
                cursor != null && visited.Add(cursor);
                cursor = stylesById.TryGetValue(cursor, out Style? style)
                    ? style.BasedOn?.Val?.Value ?? string.Empty
                    : null)
            {
                // The id itself is tested before lookup, so a basedOn target like "Heading1"
                // matches even when that style is not defined.
                if (SemanticHeadingKind(cursor) is { } bySemantics)
                    return bySemantics;
                if (!stylesById.TryGetValue(cursor, out Style? realStyle))
                    break;
                if (SemanticHeadingKind(realStyle.StyleId?.Value) is { } byRealId)
                    return byRealId;
                // The name check covers localized ids with English names: "heading 1" strips to
                // "heading1" and matches.
                if (SemanticHeadingKind(realStyle.StyleName?.Val?.Value) is { } byName)
                    return byName;
                // A style's outline level of 2 or less decides the heading when neither its id nor
                // its name did.
                if (realStyle.StyleParagraphProperties?.OutlineLevel?.Val?.Value is int outline
                    && outline <= 2)
                    return HeadingKindFromLevel(outline + 1);
            }
            return null;
        }

        static FormatKind? SemanticHeadingKind(string? value)
        {
            if (value == null)
                return null;
            // Keeping only letters and digits makes "heading 1" and "Heading-1" both compare equal
            // to "Heading1", ignoring case.
            string semantic = new(value.Where(char.IsLetterOrDigit).ToArray());
            return semantic switch
            {
                _ when semantic.Equals("Title", StringComparison.OrdinalIgnoreCase) => FormatKind.Title,
                _ when semantic.Equals("Heading1", StringComparison.OrdinalIgnoreCase) => FormatKind.Heading1,
                _ when semantic.Equals("Heading2", StringComparison.OrdinalIgnoreCase) => FormatKind.Heading2,
                _ when semantic.Equals("Heading3", StringComparison.OrdinalIgnoreCase) => FormatKind.Heading3,
                _ => null
            };
        }

        /// <summary>
        /// Any level other than 1 or 2 falls to Heading3; the callers pass 1 to 3.
        /// </summary>
        static FormatKind HeadingKindFromLevel(int level) => level switch
        {
            1 => FormatKind.Heading1,
            2 => FormatKind.Heading2,
            _ => FormatKind.Heading3
        };

        /// <summary>
        /// Left, start and missing justification give no span, so only centre, right and justify
        /// are recorded.
        /// </summary>
        static FormatKind? AlignmentFromJustification(JustificationValues? justification)
        {
            if (justification == JustificationValues.Center)
                return FormatKind.AlignCenter;
            if (justification == JustificationValues.Right)
                return FormatKind.AlignRight;
            if (justification == JustificationValues.Both)
                return FormatKind.AlignJustify;
            return null;
        }

        static (FormatKind? ListMarker, int Level) ResolveListKind(NumberingProperties? numPr, Numbering? numbering)
        {
            if (numPr == null)
                return (null, 0);
            // A missing ilvl reads as 0, and a negative one is clamped to 0.
            int ilvl = Math.Max(0, numPr.NumberingLevelReference?.Val?.Value ?? 0);
            int? numId = numPr.NumberingId?.Val?.Value;
            // Any numbering properties make the paragraph a list item. It is Bullet unless the
            // numbering chain resolves to a non-bullet format.
            bool ordered = numId is int value && IsDecimalStyleNumbering(numbering, value, ilvl);
            return (ordered ? FormatKind.Numbered : FormatKind.Bullet, ilvl);
        }

        static bool IsDecimalStyleNumbering(Numbering? numbering, int numId, int ilvl)
        {
            if (numbering == null)
                return false;
            // Resolution follows numId, then the num instance, then its abstractNumId, then the
            // abstract definition, then the level; a break anywhere gives false.
            NumberingInstance? num = numbering.Elements<NumberingInstance>()
                .FirstOrDefault(n => n.NumberID is { Value: var value } && value == numId);
            int? abstractId = num?.AbstractNumId?.Val?.Value;
            if (abstractId == null)
                return false;
            AbstractNum? abstractNum = numbering.Elements<AbstractNum>()
                .FirstOrDefault(a => a.AbstractNumberId is { Value: var value } && value == abstractId.Value);
            // When no level has the requested index, the first level of the definition is used.
            Level? level = abstractNum?.Elements<Level>()
                .FirstOrDefault(l => l.LevelIndex is { Value: var value } && value == ilvl)
                ?? abstractNum?.Elements<Level>().FirstOrDefault();
            NumberFormatValues? format = level?.NumberingFormat?.Val?.Value;
            // Any format other than bullet, such as letters or roman numerals, counts as numbered.
            return format != null && format != NumberFormatValues.Bullet;
        }
    }
}
