using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Text.Colorizers;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// Paints each comment-anchored range with a persistent dashed amber underline, merged with the
/// text's own decorations (the existing decorations are kept and the dash pattern added). Pure
/// paint: document text, length, selection, and caret are untouched.
///
/// The faint background wash is drawn separately by
/// <see cref="DraftCommentBackgroundRenderer"/> using <see cref="Wash"/>.
/// </summary>
public sealed class DraftCommentColorizer : NonOverlappingSpanColorizer<DraftCommentColorizer.CommentSpan>
{
    // The faint tint is this amber at low alpha (see Wash).
    private const byte WashAlpha = 36;

    // The amber used for the comment underline, wash, and margin dots.
    internal static readonly Color Amber = Color.FromRgb(0xE0, 0xA8, 0x2E);

    /// <summary>
    /// One comment-anchored range: the document span of the comment's target text plus the
    /// comment it belongs to. <see cref="CommentId"/> identifies the comment;
    /// <see cref="BirthSequence"/> is used for precedence between overlapping spans.
    /// </summary>
    public readonly record struct CommentSpan(
        int Start, int End, System.Guid CommentId, int BirthSequence = 0);

    /// <summary>
    /// The provider is called on every paint, so it should return the current spans cheaply.
    /// </summary>
    public DraftCommentColorizer(System.Func<System.Collections.Generic.IReadOnlyList<CommentSpan>> spansProvider)
        : base(spansProvider)
    {
    }

    protected override int GetStart(CommentSpan span) => span.Start;
    protected override int GetEnd(CommentSpan span) => span.End;
    /// <summary>
    /// Birth sequence feeds the base class precedence when spans overlap; the default of zero ties
    /// spans, leaving start and id to decide.
    /// </summary>
    protected override int GetBirthSequence(CommentSpan span) => span.BirthSequence;
    protected override System.Guid GetId(CommentSpan span) => span.CommentId;

    // The immutable 1-px dashed underline shared by every comment span; built once so the amber
    // decoration is never reconstructed per painted span.
    private static readonly TextDecorationCollection DashedUnderline = BuildDashedUnderline();

    // The faint tint: the same amber at low alpha. The wash renderer consumes this exact brush
    // rather than deriving its own, so the tint can never drift from the underline's hue.
    internal static readonly ImmutableSolidColorBrush Wash =
        new(Color.FromArgb(WashAlpha, Amber.R, Amber.G, Amber.B));

    /// <summary>
    /// Dash array 2,2 gives a two-pixel dash then a two-pixel gap, at one pixel thick.
    /// </summary>
    private static TextDecorationCollection BuildDashedUnderline()
    {
        var dashed = new TextDecoration
        {
            Location = TextDecorationLocation.Underline,
            Stroke = new ImmutableSolidColorBrush(Amber),
            StrokeThickness = 1,
            StrokeDashArray = new AvaloniaList<double> { 2, 2 },
        };
        // The collection is shared by every painted element and must not be mutated after this
        // point.
        return [dashed];
    }

    protected override void Paint(VisualLineElement element, CommentSpan span)
    {
        // A fresh collection per element keeps the shared DashedUnderline and any collection the
        // element already carried unchanged.
        var updated = new TextDecorationCollection();
        var existing = element.TextRunProperties.TextDecorations;
        // Decorations the text already has, such as an existing underline or strikethrough, are
        // kept, and the dash is drawn with them.
        if (existing is not null) updated.AddRange(existing);
        updated.AddRange(DashedUnderline);
        element.TextRunProperties.SetTextDecorations(updated);
    }
}
