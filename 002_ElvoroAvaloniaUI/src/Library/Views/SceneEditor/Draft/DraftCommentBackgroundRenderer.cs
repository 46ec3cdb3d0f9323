using System;
using System.Collections.Generic;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// Paints the faint amber wash behind comment-anchored text: one filled geometry per span,
/// on the <see cref="KnownLayer.Background"/> layer so it sits behind selection and the text
/// itself. Reads the same kind of span list the colorizer reads. No spans → nothing drawn.
///
/// The wash is built by <see cref="TextRenderMetrics.BuildBackgroundGeometry"/> and filled with
/// the colorizer's own immutable amber wash brush.
/// </summary>
public sealed class DraftCommentBackgroundRenderer(
    Func<IReadOnlyList<DraftCommentColorizer.CommentSpan>> spansProvider) : IBackgroundRenderer
{
    // The faint tint, shared with the colorizer: one immutable brush for all lines, derived from
    // the same amber as the dashed underline with only alpha reduced.
    private static readonly ImmutableSolidColorBrush Wash = DraftCommentColorizer.Wash;

    /// <summary>
    /// Background sits below the selection and text layers, so the wash never hides the selection
    /// highlight or the glyphs.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Visual lines are invalid mid-layout; geometry built then would use stale positions, so
        // the frame is skipped.
        if (textView is null || !textView.VisualLinesValid) return;

        var spans = spansProvider();
        if (spans.Count == 0) return;

        foreach (var span in spans)
        {
            // Empty or inverted spans carry no text to tint; skipping them keeps a negative length
            // out of the geometry builder.
            if (span.End <= span.Start) continue;

            // No extended flag, so the wash stays within the line band.
            var geometry = TextRenderMetrics.BuildBackgroundGeometry(
                textView, span.Start, span.End - span.Start, extendToFullWidthAtLineEnd: false);
            // A null geometry means the span falls outside the visible lines, so there is nothing
            // to fill.
            if (geometry is not null) drawingContext.DrawGeometry(Wash, pen: null, geometry);
        }
    }
}
