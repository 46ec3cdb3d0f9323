/*
 * Immutable view-model records describe the blocks of a rendered article: headings, named trait
 * entries, plain trait text, dividers and placeholders. Each record with a Depth turns it into a
 * left margin through ArticleBlockMetrics.IndentFor, and both trait records replace a null
 * annotation list with an empty array so consumers can iterate it without null checks.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.TagReading;

public sealed record ArticleFieldHeadingBlockVm(string Text, int Depth = 0)
{
    /// <summary>
    /// Font size ignores Depth; every heading uses 12 scaled by HeadingScale(4).
    /// </summary>
    public double FontSize { get => 12d * TextRenderMetrics.HeadingScale(4); }

    public Thickness BlockMargin { get => new(ArticleBlockMetrics.IndentFor(Depth), 6, 0, 0); }
}

public sealed record ArticleTraitEntryBlockVm(
    string Name,
    string Text,
    IReadOnlyList<FormatRun> Runs,
    IReadOnlyList<ImageAsset> Images,
    int Depth = 0,
    IReadOnlyList<AnnotationHoverSpan>? Annotations = null)
{
    public IReadOnlyList<AnnotationHoverSpan> Annotations { get; } = Annotations ?? Array.Empty<AnnotationHoverSpan>();

    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Nested entries (Depth &gt; 0) get 10 extra units on top of the depth indent, so top-level
    /// entries sit flush with their indent.
    /// </summary>
    public Thickness BlockMargin { get => new(ArticleBlockMetrics.IndentFor(Depth) + (Depth > 0 ? 10 : 0), 2, 0, 7); }
}

public sealed record ArticleTraitBlockVm(
    string Text,
    IReadOnlyList<FormatRun> Runs,
    IReadOnlyList<ImageAsset> Images,
    int Depth = 0,
    IReadOnlyList<AnnotationHoverSpan>? Annotations = null)
{
    /// <summary>
    /// Builds a block with no images and, through the primary constructor's default, no
    /// annotations.
    /// </summary>
    public ArticleTraitBlockVm(string text, IReadOnlyList<FormatRun> runs, int depth = 0)
        : this(text, runs, Array.Empty<ImageAsset>(), depth) { }

    public IReadOnlyList<AnnotationHoverSpan> Annotations { get; } = Annotations ?? Array.Empty<AnnotationHoverSpan>();

    public bool HasText => !string.IsNullOrWhiteSpace(Text);

    public Thickness BlockMargin { get => new(ArticleBlockMetrics.IndentFor(Depth), 0, 0, 0); }
}

public sealed record ArticleDividerBlockVm;

public sealed record ArticlePlaceholderBlockVm(string Text);
