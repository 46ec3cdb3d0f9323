/*
 * Turns a tag's trait folder into a list of article view-model blocks, then optionally groups them
 * into sections. Build and BuildLayout both pass the folder and any text overrides to
 * TagReadFactsProjector.ProjectArticle, then convert each projected block to a view model by its
 * kind. BuildLayout also merges a field heading with the body block right after it into one entry.
 * GroupSections takes either list and splits it at top-level starts. Annotations become hover
 * spans whose last argument is null.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using System.Linq;
using System.Collections.Generic;
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.VisualCore.Text;
using Elvoro.AppDomain.Library.Reading;
using Elvoro.AvaloniaUI.TagReading;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;

public static class TagArticleBlockBuilder
{
    public static IReadOnlyList<object> Build(
        TraitFolder rootFolder,
        IEnumerable<(string Path, string NewText, IReadOnlyList<FormatRun>? Runs)>? overrides = null)
        => Adapt(TagReadFactsProjector.ProjectArticle(rootFolder, overrides));

    public static IReadOnlyList<object> BuildLayout(
        TraitFolder rootFolder,
        IEnumerable<(string Path, string NewText, IReadOnlyList<FormatRun>? Runs)>? overrides = null)
        => AdaptLayout(TagReadFactsProjector.ProjectArticle(rootFolder, overrides));

    /// <summary>
    /// Maps blocks one-to-one in input order; a kind outside the known cases throws
    /// ArgumentOutOfRangeException naming the blocks parameter.
    /// </summary>
    internal static IReadOnlyList<object> Adapt(IEnumerable<TagReadArticleBlock> blocks)
        => blocks.Select(block => (object)(block.Kind switch
        {
            TagReadArticleBlockKind.SectionHeading => new ArticleSectionHeadingBlockVm(block.Text, block.Depth),
            TagReadArticleBlockKind.FieldHeading => new ArticleFieldHeadingBlockVm(block.Text, block.Depth),
            TagReadArticleBlockKind.Body => new ArticleTraitBlockVm(
                block.Text,
                block.Runs,
                block.Images,
                block.Depth,
                block.Annotations.Select(annotation => new AnnotationHoverSpan(annotation.Start, annotation.Length, annotation.TagId.Value, null)).ToArray()),
            TagReadArticleBlockKind.Divider => new ArticleDividerBlockVm(),
            TagReadArticleBlockKind.Placeholder => new ArticlePlaceholderBlockVm(block.Text),
            _ => throw new ArgumentOutOfRangeException(nameof(blocks), block.Kind, "Tag article block kind is undefined.")
        })).ToList();

    internal static IReadOnlyList<object> AdaptLayout(IEnumerable<TagReadArticleBlock> blocks)
    {
        // The list is materialised so the loop can look ahead at index + 1.
        var ordered = blocks.ToList();
        var result = new List<object>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            var block = ordered[index];
            // Pairing example: FieldHeading "Age", Body "30", FieldHeading "Name", Divider becomes
            // an entry (Age, 30), a lone FieldHeading "Name" and a Divider, since "Name" is not
            // followed by a body.
            if (block.Kind == TagReadArticleBlockKind.FieldHeading &&
                index + 1 < ordered.Count &&
                ordered[index + 1].Kind == TagReadArticleBlockKind.Body)
            {
                // The pre-increment consumes the body block so the next pass does not emit it
                // again; the entry takes its depth from the heading.
                var value = ordered[++index];
                result.Add(new ArticleTraitEntryBlockVm(
                    block.Text,
                    value.Text,
                    value.Runs,
                    value.Images,
                    block.Depth,
                    value.Annotations.Select(annotation => new AnnotationHoverSpan(annotation.Start, annotation.Length, annotation.TagId.Value, null)).ToArray()));
                continue;
            }

            // Unpaired blocks are converted the same way Adapt converts them.
            result.Add(block.Kind switch
            {
                TagReadArticleBlockKind.SectionHeading => new ArticleSectionHeadingBlockVm(block.Text, block.Depth),
                TagReadArticleBlockKind.FieldHeading => new ArticleFieldHeadingBlockVm(block.Text, block.Depth),
                TagReadArticleBlockKind.Body => new ArticleTraitBlockVm(
                    block.Text,
                    block.Runs,
                    block.Images,
                    block.Depth,
                    block.Annotations.Select(annotation => new AnnotationHoverSpan(annotation.Start, annotation.Length, annotation.TagId.Value, null)).ToArray()),
                TagReadArticleBlockKind.Divider => new ArticleDividerBlockVm(),
                TagReadArticleBlockKind.Placeholder => new ArticlePlaceholderBlockVm(block.Text),
                _ => throw new ArgumentOutOfRangeException(nameof(blocks), block.Kind, "Tag article block kind is undefined.")
            });
        }

        return result;
    }

    public static IReadOnlyList<ArticleSectionBlockVm> GroupSections(IReadOnlyList<object> blocks)
    {
        var sections = new List<ArticleSectionBlockVm>();
        List<object>? current = null;
        // Dividers are dropped, so they never appear inside a section.
        foreach (var block in blocks)
        {
            if (block is ArticleDividerBlockVm)
                continue;

            // A new section opens only once the current one holds blocks, so a leading start block
            // joins the first section. Example: SectionHeading depth 1, Body, SectionHeading depth
            // 1 gives two sections of two blocks and one block.
            if (IsTopLevelSectionStart(block) && current is { Count: > 0 })
            {
                sections.Add(new ArticleSectionBlockVm(current));
                current = null;
            }

            current ??= [];
            current.Add(block);
        }

        // Flushes the last section; an empty or divider-only input yields an empty list.
        if (current is { Count: > 0 })
            sections.Add(new ArticleSectionBlockVm(current));

        return sections;
    }

    /// <summary>
    /// Top-level starts are section headings at depth 1, or field headings and entries at depth 0;
    /// deeper headings stay in the current section.
    /// </summary>
    private static bool IsTopLevelSectionStart(object block)
        => block switch
        {
            ArticleSectionHeadingBlockVm { Depth: 1 } => true,
            ArticleFieldHeadingBlockVm { Depth: 0 } => true,
            ArticleTraitEntryBlockVm { Depth: 0 } => true,
            _ => false
        };

}
