/*
 * Paints a background wash behind editor text for each reader-mark span, reading spans and the
 * emphasized annotation id from caller-supplied delegates on every draw. Drawing stops early when
 * visual lines are invalid or no spans exist; otherwise each non-empty span gets one geometry from
 * TextRenderMetrics, filled by WashFor's brush without an outline.
 */
using Avalonia.Media.Immutable;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;
using Elvoro.AvaloniaUI.Text.Rendering;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// Paints the Reader-Feedback Markup span wash behind the editor text.
/// One background geometry per <see cref="SceneReaderMarkSpan"/>,
/// brush chosen by <see cref="ReaderMarkWash.BrushFor"/>.
/// </summary>
public sealed class ReaderMarkBackgroundRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Both delegates are invoked on each Draw, so the renderer tracks current spans without being
    /// rebuilt.
    /// </summary>
    private readonly Func<IReadOnlyList<SceneReaderMarkSpan>> _spansProvider;
    private readonly Func<Guid?> _emphasizedProvider;

    public ReaderMarkBackgroundRenderer(
        Func<IReadOnlyList<SceneReaderMarkSpan>> spansProvider,
        Func<Guid?> emphasizedProvider)
    {
        _spansProvider = spansProvider ?? throw new ArgumentNullException(nameof(spansProvider));
        _emphasizedProvider = emphasizedProvider ?? throw new ArgumentNullException(nameof(emphasizedProvider));
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, Avalonia.Media.DrawingContext drawingContext)
    {
        // Geometry built from invalid visual lines could be stale, so nothing is painted.
        if (textView is null || !textView.VisualLinesValid) return;
        IReadOnlyList<SceneReaderMarkSpan> spans = _spansProvider();
        if (spans.Count == 0) return;

        Guid? emphasizedId = _emphasizedProvider();

        foreach (SceneReaderMarkSpan span in spans)
        {
            if (span.Length <= 0) continue;
            Avalonia.Media.Geometry? geometry = TextRenderMetrics.BuildBackgroundGeometry(
                textView, span.Start, span.Length, extendToFullWidthAtLineEnd: false);
            if (geometry is null) continue;

            drawingContext.DrawGeometry(WashFor(span, emphasizedId), pen: null, geometry);
        }
    }

    private static ImmutableSolidColorBrush WashFor(SceneReaderMarkSpan span, Guid? emphasizedId)
    {
        // A null id emphasizes no span; otherwise only spans whose AnnotationId matches it are
        // emphasized.
        bool isEmphasized = emphasizedId.HasValue && span.AnnotationId == emphasizedId.Value;
        return ReaderMarkWash.BrushFor(span.IsApproximate, span.IsReactionOnly, isEmphasized);
    }
}
