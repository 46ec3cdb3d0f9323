/*
 * Fills a tinted background behind each highlight run on the editor's background layer, beneath
 * the text. Draw reads the current runs on every pass and keeps only Highlight runs with positive
 * length and a parsable colour. For each of those it builds geometry from the text view and fills
 * it, with no outline, using a brush made from HighlightWash of that colour.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Text;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Workspace.Rendering.Core;

namespace Elvoro.AvaloniaUI.Text.Colorizers;

/// <summary>
/// Paints highlighter backgrounds on the background layer below the editor text.
/// </summary>
public sealed class HighlightBackgroundRenderer : IBackgroundRenderer {
    private readonly Func<IReadOnlyList<FormatRun>> _runsProvider;

    public HighlightBackgroundRenderer(Func<IReadOnlyList<FormatRun>> runsProvider) {
        _runsProvider = runsProvider;
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext) {
        // Nothing is drawn while visual lines are invalid, because the geometry is built from the
        // laid-out lines.
        if (textView is null || !textView.VisualLinesValid) {
            return;
        }
        IReadOnlyList<FormatRun> runs = _runsProvider();
        if (runs.Count == 0) {
            return;
        }
        foreach (FormatRun run in runs) {
            if (run.Kind != FormatKind.Highlight || run.Length <= 0 || !BrushCache.TryParseColor(run.ColorHex, out Color source)) {
                continue;
            }
            Geometry? geometry = Elvoro.AvaloniaUI.Text.Rendering.TextRenderMetrics.BuildBackgroundGeometry(textView, run.Start, run.Length, false);
            if (geometry is null) {
                continue;
            }
            IBrush brush = BrushCache.GetSolidBrush(Elvoro.AvaloniaUI.Text.Rendering.TextRenderMetrics.HighlightWash(source));
            drawingContext.DrawGeometry(brush, null, geometry);
        }
    }
}
