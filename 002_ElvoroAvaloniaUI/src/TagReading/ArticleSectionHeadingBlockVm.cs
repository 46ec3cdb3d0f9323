using System;
using Avalonia;

namespace Elvoro.AvaloniaUI.TagReading;

/// <summary>
/// Shared article presentation metrics: headings are tiered blocks and
/// paragraph text indents by structural depth.
/// </summary>
internal static class ArticleBlockMetrics {
    internal const double BaseFontSize = 12d;
    private const double IndentPerLevel = 16d;
    private const int DeepestHeadingTier = 3;

    /// <summary>Structural indent for paragraph blocks (depth 0 = edge, no indent).</summary>
    internal static double IndentFor(int depth) => Math.Max(0, depth - 1) * IndentPerLevel;

    /// <summary>Heading tier clamps to the styled range 1..3 (depth levels beyond collapse).</summary>
    internal static int HeadingTierFor(int depth) => Math.Min(Math.Max(depth, 1), DeepestHeadingTier);
}

/// <summary>
/// Section heading in the article flow, tiered by <see cref="Depth"/>.
/// </summary>
public sealed record ArticleSectionHeadingBlockVm(string Text, int Depth) {
    /// <summary>Heading face size — scale tier over the shared base.</summary>
    public double FontSize => ArticleBlockMetrics.BaseFontSize
        * Elvoro.AvaloniaUI.Text.Rendering.TextRenderMetrics.HeadingScale(ArticleBlockMetrics.HeadingTierFor(Depth));

    /// <summary>Top-level sections carry the accent rule; deeper tiers stay typographic.</summary>
    public bool HasAccentRule => Depth <= 1;

    /// <summary>
    /// Left indent follows depth, and top-level headings get 10 of top space against 6 for deeper
    /// ones.
    /// </summary>
    public Thickness BlockMargin => new(
        ArticleBlockMetrics.IndentFor(Depth),
        Depth <= 1 ? 10 : 6,
        0,
        2);
}
