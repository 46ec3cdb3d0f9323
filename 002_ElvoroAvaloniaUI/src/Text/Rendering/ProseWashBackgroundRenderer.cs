/*
 * Paints colored washes behind text ranges on the editor's background layer, reading the spans
 * anew on each draw. Each span with a positive length is turned into background geometry by
 * TextRenderMetrics and filled with a fresh solid brush of its color. Nothing is drawn while the
 * visual lines are invalid, because geometry cannot be measured against stale lines.
 */
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Elvoro.AvaloniaUI.Text.Rendering;

public sealed class ProseWashBackgroundRenderer : IBackgroundRenderer
{
    private readonly Func<IReadOnlyList<ProseWashSpan>> _spansProvider;

    public ProseWashBackgroundRenderer(Func<IReadOnlyList<ProseWashSpan>> spansProvider)
    {
        _spansProvider = spansProvider ?? throw new ArgumentNullException(nameof(spansProvider));
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (textView is null || !textView.VisualLinesValid)
        {
            return;
        }

        var spans = _spansProvider();
        if (spans.Count == 0)
        {
            return;
        }

        foreach (var span in spans)
        {
            // Zero or negative lengths are skipped before geometry is requested.
            if (span.Length <= 0)
            {
                continue;
            }
            var geometry = TextRenderMetrics.BuildBackgroundGeometry(textView, span.Start, span.Length);
            // Spans that yield no geometry are skipped rather than drawn.
            if (geometry is null)
            {
                continue;
            }
            drawingContext.DrawGeometry(new ImmutableSolidColorBrush(span.Color), null, geometry);
        }
    }
}
