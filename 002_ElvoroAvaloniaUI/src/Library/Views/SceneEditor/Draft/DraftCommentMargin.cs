using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Text.Colorizers;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// The DRAFT editor's left-edge comment column: one amber dot on each visual line that a comment
/// span touches. Clicking a dot reports that comment's id. Paint measures and positions lines
/// only (no document mutation).
/// </summary>
public sealed class DraftCommentMargin : AbstractMargin
{
    /// <summary>
    /// Diameter 6 in a 14-wide column leaves 4 px on each side of a centred dot.
    /// </summary>
    private const double DotDiameter = 6;
    private const double MarginWidth = 14;

    /// <summary>View-side span snapshot: the Start offset drives line placement, and
    /// <see cref="CommentId"/> is the click identity.</summary>
    public readonly record struct MarginCommentSpan(
        int Start, int End, Guid CommentId, int BirthSequence = 0);

    private static readonly IBrush CommentDotBrush = new ImmutableSolidColorBrush(DraftCommentColorizer.Amber);

    private readonly Func<IReadOnlyList<MarginCommentSpan>> _spansProvider;
    private readonly Action<Guid> _onDotClicked;

    public DraftCommentMargin(Func<IReadOnlyList<MarginCommentSpan>> spansProvider,
        Action<Guid> onDotClicked)
    {
        _spansProvider = spansProvider;
        _onDotClicked = onDotClicked;
    }

    /// <summary>
    /// A height of 0 lets the editor's layout stretch the column to the text view's height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(MarginWidth, 0);

    public override void Render(DrawingContext context)
    {
        var textView = TextView;
        // Same guard as the wash renderer: no dots are drawn while line positions are being
        // recomputed.
        if (textView is null || !textView.VisualLinesValid) return;

        var spans = _spansProvider();
        if (spans.Count == 0) return;
        var cx = Bounds.Width / 2;

        foreach (var line in textView.VisualLines)
        {
            var marker = FirstCommentOnLine(spans, line);
            if (marker is null) continue;

            // A span that starts on an earlier line is clamped to this line's start, so the dot
            // goes on the line's first row and not off-line.
            var startOffset = Math.Max(line.FirstDocumentLine.Offset, marker.Value.Start);
            var relativeOffset = startOffset - line.FirstDocumentLine.Offset;
            // Document offsets and visual columns differ once folding or inline elements are
            // present, so the offset is converted first.
            var column = line.GetVisualColumn(relativeOffset);
            var textLine = line.GetTextLine(column);
            // Line positions are in document space; subtracting the scroll offset gives margin
            // coordinates.
            var markerCenter = line.GetTextLineVisualYPosition(textLine, VisualYPosition.LineMiddle) - textView.VerticalOffset;

            context.DrawEllipse(CommentDotBrush, null, new Point(cx, markerCenter),
                DotDiameter / 2, DotDiameter / 2);
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Returns when a base handler has already consumed the press.
        if (e.Handled) return;

        var textView = TextView;
        if (textView is null || !textView.VisualLinesValid) return;

        var position = e.GetPosition(this);
        // The pointer Y is in margin space; adding the scroll offset gives the document-space Y
        // that the visual-line lookup expects.
        var absY = position.Y + textView.VerticalOffset;
        var line = textView.GetVisualLineFromVisualTop(absY);
        if (line is null) return;

        // Clicks anywhere on a commented line hit, not only on the dot, and pick the same winner
        // that Render drew.
        if (FirstCommentOnLine(_spansProvider(), line) is not { } markerSpan) return;

        // Marked handled so the press does not also start a selection in the editor.
        e.Handled = true;
        _onDotClicked(markerSpan.CommentId);
    }

    // The comment that wins this line under the colorizer's precedence rule, among the spans
    // overlapping the line; null when none overlaps.
    internal static MarginCommentSpan? FirstCommentOnLine(IReadOnlyList<MarginCommentSpan> spans,
        VisualLine line)
    {
        var lineStart = line.FirstDocumentLine.Offset;
        var lineEnd = line.LastDocumentLine.EndOffset;
        var found = false;
        var best = default(MarginCommentSpan);
        foreach (var span in spans)
        {
            // Only spans overlapping this line count.
            if (span.Start >= lineEnd || span.End <= lineStart) continue;
            // Lower compare result wins; the first overlapping span seeds the best so far.
            if (!found || SpanWinner.Compare(span.Start, span.BirthSequence, span.CommentId,
                best.Start, best.BirthSequence, best.CommentId) < 0)
            {
                best = span;
                found = true;
            }
        }
        return found ? best : null;
    }
}
