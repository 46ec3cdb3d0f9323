using System;
using System.Collections.Generic;
using AvaloniaEdit.Rendering;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Elvoro.AvaloniaUI.Text.Colorizers;

/// <summary>
/// Paints text annotations as coloured, underlined text. The document text
/// itself is not changed.
/// </summary>
public sealed class TextAnnotationColorizer : NonOverlappingSpanColorizer<TextAnnotationColorizer.AnnotationSpan> {
    public TextAnnotationColorizer(Func<IReadOnlyList<AnnotationSpan>> spansProvider)
        : base(spansProvider) {
    }

    protected override int GetStart(AnnotationSpan span) => span.Start;
    protected override int GetEnd(AnnotationSpan span) => span.End;
    protected override int GetBirthSequence(AnnotationSpan span) => span.BirthSequence;
    protected override Guid GetId(AnnotationSpan span) => span.Id;

    /// <summary>
    /// This replaces the text decorations rather than adding to them, so other underlines or
    /// strikes on the span are lost.
    /// </summary>
    protected override void Paint(VisualLineElement element, AnnotationSpan span) {
        // A new brush is made for every painted element.
        element.TextRunProperties.SetForegroundBrush(new ImmutableSolidColorBrush(span.Color));
        element.TextRunProperties.SetTextDecorations(TextDecorations.Underline);
    }

    /// <summary>
    /// <see cref="BirthSequence"/> orders spans that share the same start.
    /// </summary>
    public readonly record struct AnnotationSpan(int Start, int End, Color Color, Guid Id, int BirthSequence = 0);
}
