/*
 * Paints leading elements for lines covered by list, scene-break or screenplay format runs,
 * reading the runs fresh from the provider on every call. The editor first asks
 * GetFirstInterestedOffset, which reports a line's start only when HasLeadingElement finds a
 * matching run. It then calls ConstructElement, which tries list, scene-break and screenplay runs
 * in that order and builds a ListMarkerElement. Numbered items take their numbers from
 * ListNumbering, computed over all document lines and cached on the document version plus a hash
 * of the list runs. Each element becomes a ListMarkerTextRun that reserves indent, glyph and gap
 * width, and draws the glyph after the indent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.Text.Rendering;

/// <summary>
/// Places a zero-length element at the start of a paragraph's first line that paints its list
/// marker ('•' / '1.'), a horizontal rule glyph, or a screenplay block indent. The element
/// covers no document text, so caret movement over the line is unaffected.
/// </summary>
public sealed partial class ListMarkerGenerator : VisualLineElementGenerator
{
    /// <summary>
    /// Number shown when the line's index falls outside the cached numbers list.
    /// </summary>
    private const int FallbackNumber = 1;
    private const double NoMarkerGap = 0;
    private const double NoIndent = 0;
    private const string NoGlyph = "";

    /// <summary>
    /// Called on every query, so the runs themselves are never cached here; only the derived
    /// numbers are.
    /// </summary>
    private readonly Func<IReadOnlyList<FormatRun>> _runsProvider;
    /// <summary>
    /// Null until the first EnsureNumbers call, so that first call always computes numbers.
    /// </summary>
    private ITextSourceVersion? _cachedVersion;
    private int _cachedRunsSignature;
    private IReadOnlyList<int> _cachedNumbers = Array.Empty<int>();

    public ListMarkerGenerator(Func<IReadOnlyList<FormatRun>> runsProvider)
    {
        _runsProvider = runsProvider;
    }

    public override int GetFirstInterestedOffset(int startOffset)
    {
        var runs = _runsProvider();
        // With no runs at all, no line gets a leading element.
        if (runs.Count == 0)
        {
            return -1;
        }
        var document = CurrentContext.Document;
        var line = document.GetLineByOffset(startOffset);
        // Only an offset exactly at the line's first character qualifies, so each line gets at
        // most one leading element.
        if (startOffset != line.Offset)
        {
            return -1;
        }
        // Must agree with ConstructElement's checks; otherwise the editor would ask for an element
        // that comes back null.
        return HasLeadingElement(runs, line) ? line.Offset : -1;
    }

    public override VisualLineElement? ConstructElement(int offset)
    {
        var runs = _runsProvider();
        if (runs.Count == 0)
        {
            return null;
        }
        var document = CurrentContext.Document;
        var line = document.GetLineByOffset(offset);
        if (offset != line.Offset)
        {
            return null;
        }

        FormatRun run;
        if (ListRunForLine(runs, line) is { } listRun)
        {
            run = listRun;
            // Nesting level comes from the run's indent level, not from document text.
            var indentWidth = Math.Max(0, run.IndentLevel) * 20d;
            // A numbered item shows, for example, "3." formatted with the current culture; a
            // bullet's glyph depends on its indent level.
            var glyph = run.Kind == FormatKind.Numbered
                ? NumberFor(line, runs).ToString(CultureInfo.CurrentCulture) + "."
                : TextRenderMetrics.BulletGlyph(run.IndentLevel);
            // The marker scales with the line's structural block; ordinary items keep 1.0.
            return new ListMarkerElement(glyph, indentWidth, 6,
                StructuralScaleForLine(runs, line));
        }
        // Checked after lists, so a line that is both a list item and a scene break gets the list
        // marker.
        if (RunForLine(runs, line, kind => kind == FormatKind.SceneBreak) is { })
        {
            return new ListMarkerElement("* * *", NoIndent, 6);
        }
        if (ScreenplayRunForLine(runs, line) is { } screenplayRun)
        {
            // Screenplay blocks carry no glyph, only their block indent.
            return new ListMarkerElement(NoGlyph, TextRenderMetrics.ScreenplayIndent(screenplayRun.Kind),
                NoMarkerGap);
        }

        // Reached only when no run of the three kinds overlaps the line.
        return null;
    }

    /// <summary>
    /// Whether <see cref="ConstructElement"/> places something at the line's start: a list
    /// marker, a scene break or a screenplay block indent.
    /// </summary>
    private static bool HasLeadingElement(IReadOnlyList<FormatRun> runs, DocumentLine line)
        => ListRunForLine(runs, line) is not null
            || RunForLine(runs, line, kind => kind == FormatKind.SceneBreak) is not null
            || ScreenplayRunForLine(runs, line) is not null;

    private static FormatRun? ListRunForLine(IReadOnlyList<FormatRun> runs, DocumentLine line)
        => RunForLine(runs, line, FormatKinds.IsList);

    private static FormatRun? ScreenplayRunForLine(IReadOnlyList<FormatRun> runs, DocumentLine line)
        => RunForLine(runs, line, FormatKinds.IsScreenplay);

    /// <summary>
    /// Returns the first matching run in list order whose range touches the line, counting both
    /// ends inclusively. For a line spanning offsets 10 to 20, a run from 20 to 25 matches, and so
    /// does a run from 0 to 10.
    /// </summary>
    private static FormatRun? RunForLine(IReadOnlyList<FormatRun> runs, DocumentLine line, Func<FormatKind, bool> matches)
    {
        foreach (var run in runs)
        {
            if (matches(run.Kind) && run.Start <= line.EndOffset && run.End >= line.Offset)
            {
                return run;
            }
        }
        return null;
    }

    /// <summary>
    /// Scale for a marker riding its line's structural block; ordinary lines keep 1.0.
    /// </summary>
    private static double StructuralScaleForLine(IReadOnlyList<FormatRun> runs, DocumentLine line)
    {
        // Lines outside any structural paragraph keep the normal marker size.
        if (RunForLine(runs, line, FormatKinds.IsStructuralParagraph) is not { } structuralRun)
        {
            return 1d;
        }
        return TextRenderMetrics.StructuralScale([structuralRun.Kind]);
    }

    /// <summary>
    /// The item's number, resolved (and cached per document version) over every list
    /// paragraph top down.
    /// </summary>
    private int NumberFor(DocumentLine line, IReadOnlyList<FormatRun> runs)
    {
        EnsureNumbers(runs);
        var index = line.LineNumber - 1;
        return index >= 0 && index < _cachedNumbers.Count ? _cachedNumbers[index] : FallbackNumber;
    }

    private void EnsureNumbers(IReadOnlyList<FormatRun> runs)
    {
        var document = CurrentContext.Document;
        var version = document.Version;
        // The list runs can change without a document edit, so the cache keys on both the
        // document version and a signature of the runs.
        var signature = ParagraphRunsSignature(runs);
        // Reuses the numbers only when the version belongs to the same document, has the same age
        // and the list-run signature is unchanged. A null current version always recomputes.
        if (_cachedVersion is not null && version is not null
            && version.BelongsToSameDocumentAs(_cachedVersion)
            && version.CompareAge(_cachedVersion) == 0
            && signature == _cachedRunsSignature)
        {
            return;
        }
        _cachedVersion = version;
        _cachedRunsSignature = signature;
        _cachedNumbers = ComputeNumbers(document, runs);
    }

    /// <summary>
    /// Builds one ParagraphListInfo per document line, in document order, so NumberFor can index
    /// the result by line. Lines use the same inclusive overlap rule as RunForLine, restricted to
    /// list runs. Lines without a list run get a null kind and level 0.
    /// </summary>
    private static IReadOnlyList<int> ComputeNumbers(TextDocument document, IReadOnlyList<FormatRun> runs)
    {
        // Filtering once here keeps the per-line loop from re-testing every non-list run.
        var listRuns = runs.Where(run => FormatKinds.IsList(run.Kind)).ToList();
        var paragraphs = new List<ParagraphListInfo>(document.LineCount);
        foreach (var line in document.Lines)
        {
            FormatRun? paragraphRun = null;
            foreach (var run in listRuns)
            {
                if (run.Start <= line.EndOffset && run.End >= line.Offset)
                {
                    paragraphRun = run;
                    break;
                }
            }
            paragraphs.Add(paragraphRun is { } item
                ? new ParagraphListInfo(item.Kind, item.IndentLevel)
                : new ParagraphListInfo(null, 0));
        }
        return ListNumbering.Compute(paragraphs);
    }

    /// <summary>
    /// Only list runs feed the hash, so changes to other runs don't force renumbering. HashCode
    /// combines values in sequence, so reordering the same runs also changes the signature.
    /// </summary>
    private static int ParagraphRunsSignature(IReadOnlyList<FormatRun> runs)
    {
        var hash = new System.HashCode();
        foreach (var run in runs)
        {
            if (FormatKinds.IsList(run.Kind))
            {
                hash.Add(run.Start);
                hash.Add(run.End);
                hash.Add((int)run.Kind);
                hash.Add(run.IndentLevel);
            }
        }
        return hash.ToHashCode();
    }

    private sealed class ListMarkerElement : VisualLineElement
    {
        private readonly string _glyph;
        private readonly double _indentWidth;
        private readonly double _markerGap;
        private readonly double _fontScale;

        /// <summary>
        /// One visual column over zero document characters: the marker takes space on screen but
        /// covers no text.
        /// </summary>
        public ListMarkerElement(string glyph, double indentWidth, double markerGap, double fontScale = 1)
            : base(1, 0)
        {
            _glyph = glyph;
            _indentWidth = indentWidth;
            _markerGap = markerGap;
            _fontScale = fontScale;
        }

        public override bool IsWhitespace(int visualColumn) => true;

        public override bool HandlesLineBorders => true;

        /// <summary>
        /// Every offset maps past the marker, so the caret is never placed in front of it.
        /// </summary>
        public override int GetVisualColumn(int relativeTextOffset) => VisualColumn + VisualLength;

        /// <summary>
        /// With VisualColumn 0 and length 1, the end is 1. Forward from 0 returns 1. Backward from
        /// 3 also returns 1, while backward from 1 returns -1, which offers no stop inside this
        /// element.
        /// </summary>
        public override int GetNextCaretPosition(int visualColumn, AvaloniaEdit.Document.LogicalDirection direction, AvaloniaEdit.Document.CaretPositioningMode mode)
        {
            var end = VisualColumn + VisualLength;
            if (direction == AvaloniaEdit.Document.LogicalDirection.Forward)
            {
                return visualColumn < end ? end : -1;
            }
            return visualColumn > end ? end : -1;
        }

        public override TextRun CreateTextRun(int startVisualColumn, ITextRunConstructionContext context)
        {
            var inner = TextRunProperties;
            // The marker follows the line's font size times the structural scale; for example, 16
            // at scale 1.5 gives 24. It also uses the line's typeface and foreground brush.
            var markerFont = inner.FontRenderingEmSize * _fontScale;
            var formatted = new FormattedText(
                _glyph,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                inner.Typeface,
                markerFont,
                inner.ForegroundBrush);
            return new ListMarkerTextRun(formatted, _indentWidth, _markerGap, inner);
        }
    }

    private sealed class ListMarkerTextRun : DrawableTextRun
    {
        private readonly FormattedText _glyph;
        private readonly double _indentWidth;
        private readonly double _markerGap;
        private readonly TextRunProperties _properties;

        public ListMarkerTextRun(FormattedText glyph, double indentWidth, double markerGap, TextRunProperties properties)
        {
            _glyph = glyph;
            _indentWidth = indentWidth;
            _markerGap = markerGap;
            _properties = properties;
        }

        /// <summary>
        /// With indent 40, glyph width 8 and gap 6, the run is 54 wide, and its height is the
        /// glyph's.
        /// </summary>
        public override Size Size => new(_indentWidth + _glyph.Width + _markerGap, _glyph.Height);

        public override double Baseline => _glyph.Baseline;

        public override TextRunProperties Properties => _properties;

        public override void Draw(DrawingContext drawingContext, Point origin)
        {
            // Drawn after the indent; the gap after the glyph stays blank and separates the marker
            // from the text.
            drawingContext.DrawText(_glyph, new Point(origin.X + _indentWidth, origin.Y));
        }
    }
}
