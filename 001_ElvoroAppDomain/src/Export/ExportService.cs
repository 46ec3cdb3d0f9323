/*
 * Walks the exported selection of the story's scene tree and renders it either as Markdown text or
 * as a preview document made of plain text plus format runs. Both paths turn folders into headings
 * and render each scene according to the document profile, then append supplemental blocks after
 * the tree. For manuscript scenes, a hasManuscriptContent flag is passed by ref, so a scene break
 * can only be placed after an earlier scene that actually produced text. Alignment becomes an HTML
 * div wrapper in Markdown and per-paragraph alignment runs in the preview.
 */
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.Core;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export;

/// <summary>
/// Renders the story's scenes into either a Markdown document or a formatted plain-text preview.
/// </summary>
public sealed class ExportService
{
    private readonly LibraryManager Library;
    /// <summary>
    /// Scene-break line written between manuscript scenes; under Preserve alignment it is written
    /// centered instead.
    /// </summary>
    private const string ManuscriptSceneBreakMarker = "#";
    /// <summary>
    /// Two newlines leave a blank line between blocks, both in preview text and in undrafted
    /// manuscript outline bodies.
    /// </summary>
    private const string PreviewBlockGap = "\n\n";

    public ExportService(LibraryManager library)
    {
        Library = library;
    }

    /// <summary>Produce a Markdown document from the story tree.</summary>
    public string Export(ExportOptions options)
    {
        var builder = new System.Text.StringBuilder();

        EmitMarkdown(builder, options);

        // TrimEnd drops all trailing whitespace of the whole document, including the newline left
        // by the final AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>Produce a plain-text preview from the story tree.</summary>
    public ExportedPreviewDocument ExportPreview(ExportOptions options)
    {
        // The alignment decides whether the source's own alignment runs survive and whether
        // uniform alignment runs are added per block.
        var builder = new PreviewDocumentBuilder(options.TextAlignment);

        EmitPreview(builder, options);

        return builder.ToDocument();
    }

    private void EmitMarkdown(System.Text.StringBuilder builder, ExportOptions options)
    {
        // Stays false until a manuscript scene writes a non-blank body, so no break precedes the
        // first one.
        var hasManuscriptContent = false;
        foreach (SceneTreeVisit visit in SceneTreeTraversal.ExportSelection(Library.StoryScenePosition, options))
        {
            if (visit.Scene is { } scene)
            {
                EmitScene(scene, options, builder, ref hasManuscriptContent);
                continue;
            }

            builder.AppendLine();
            // Folder depth sets the heading level, e.g. depth 2 gives "## Name".
            builder.AppendLine(ApplyMarkdownAlignment($"{new string('#', visit.Depth)} {visit.Folder.Name}", options.TextAlignment));
        }

        foreach (ExportSupplementalBlock block in ExportSupplementalContent.Collect(Library, options))
        {
            builder.AppendLine();
            string block2;
            switch (block.Kind)
            {
                case ExportSupplementalBlockKind.Heading:
                    block2 = $"{new string('#', block.HeadingLevel)} {block.Text}";
                    break;
                case ExportSupplementalBlockKind.Label:
                    block2 = $"**{block.Text}**";
                    break;
                case ExportSupplementalBlockKind.Prose:
                    // Prose without formats is serialized with an empty run list.
                    block2 = FormatMarkdownSerializer.ToMarkdown(block.Text, block.Formats ?? []);
                    break;
                default:
                    // Any block kind not handled above throws instead of being skipped.
                    throw new ArgumentOutOfRangeException();
            }
            string localBlock = block2;
            builder.AppendLine(ApplyMarkdownAlignment(localBlock, options.TextAlignment));
        }
    }

    private static void EmitScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        System.Text.StringBuilder builder,
        ref bool hasManuscriptContent)
    {
        if (options.DocumentProfile == ExportDocumentProfile.Manuscript)
        {
            EmitManuscriptScene(scene, options, builder, ref hasManuscriptContent);
            return;
        }

        EmitPlanningScene(scene, options, builder);
    }

    private static void EmitPlanningScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        System.Text.StringBuilder builder)
    {
        builder.AppendLine();
        builder.AppendLine(ApplyMarkdownAlignment($"**{scene.Title}**", options.TextAlignment));

        // Outline stops after the title, other details add the summary, and only Full adds the
        // draft or beats.
        if (options.Detail is ExportDetail.Outline)
            return;

        var summary = scene.Summary;
        if (!string.IsNullOrWhiteSpace(summary))
        {
            builder.AppendLine();
            builder.AppendLine(ApplyMarkdownAlignment(summary, options.TextAlignment));
        }

        if (options.Detail is not ExportDetail.Full)
            return;

        // Draft-sourced scenes export the draft body and skip beats entirely.
        if (scene.IsDraftSourced)
        {
            var body = FormatMarkdownSerializer.ToMarkdown(scene.Draft.Text, FormatSpanConverter.ToRuns(scene.Draft.Formats.Items));
            builder.AppendLine();
            builder.AppendLine(ApplyMarkdownAlignment(body, options.TextAlignment));
            return;
        }

        foreach (Workspace.Items.Scenes.Data.BeatData beat in scene.Beats.Items)
        {
            builder.AppendLine();
            builder.AppendLine(ApplyMarkdownAlignment($"*{beat.Title}*", options.TextAlignment));
            var beatDescription = beat.Description;
            if (!string.IsNullOrWhiteSpace(beatDescription))
            {
                // The description goes on the line right below its beat title, with no blank line
                // between.
                builder.AppendLine(ApplyMarkdownAlignment(beatDescription, options.TextAlignment));
            }
        }
    }

    private static void EmitManuscriptScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        System.Text.StringBuilder builder,
        ref bool hasManuscriptContent)
    {
        var body = BuildManuscriptSceneBody(scene, options);
        // A blank body leaves the flag untouched, so a later scene gets no break for this one.
        if (string.IsNullOrWhiteSpace(body))
            return;

        if (hasManuscriptContent)
        {
            // The previous body was written with Append, so the first AppendLine ends its line and
            // the second leaves a blank line.
            builder.AppendLine();
            builder.AppendLine();

            if (options.InsertManuscriptSceneBreaks)
            {
                builder.AppendLine(ApplyMarkdownAlignment(
                    ManuscriptSceneBreakMarker,
                    options.TextAlignment == ExportTextAlignment.Preserve ? ExportTextAlignment.Center : options.TextAlignment));
                builder.AppendLine();
            }
        }

        // Export should mirror the editor document. Trailing blank lines are deliberately preserved
        // because Markdown should not become the accidental authority for Scribe white-space policy.
        builder.Append(ApplyMarkdownAlignment(body, options.TextAlignment));
        // Set only after a non-blank body has been written.
        hasManuscriptContent = true;
    }

    private static string BuildManuscriptSceneBody(Workspace.Items.Scenes.Data.SceneData scene, ExportOptions options)
    {
        // A draft-sourced scene with blank draft text falls through to the beat outline path.
        if (scene.IsDraftSourced && !string.IsNullOrWhiteSpace(scene.Draft.Text))
            return FormatMarkdownSerializer.ToMarkdown(
                scene.Draft.Text,
                FormatSpanConverter.ToRuns(scene.Draft.Formats.Items));

        // Without this option, undrafted scenes yield an empty body and are skipped by the caller.
        if (!options.IncludeUndraftedManuscriptOutlines)
            return string.Empty;

        var blocks = new List<string>();
        foreach (Workspace.Items.Scenes.Data.BeatData beat in scene.Beats.Items)
        {
            if (!string.IsNullOrWhiteSpace(beat.Title))
                blocks.Add($"*{beat.Title}*");

            if (!string.IsNullOrWhiteSpace(beat.Description))
                blocks.Add(beat.Description);
        }

        // No non-blank beats gives an empty string, which the caller treats as no content.
        return string.Join(PreviewBlockGap, blocks);
    }

    private static string ApplyMarkdownAlignment(string markdown, ExportTextAlignment alignment)
    {
        // Any other alignment, Preserve included, maps to null and leaves the Markdown unchanged.
        string? cssAlignment = alignment switch
        {
            ExportTextAlignment.Center => "center",
            ExportTextAlignment.Right => "right",
            ExportTextAlignment.Justify => "justify",
            _ => null
        };

        // E.g. Right wraps "Hi" as a div with text-align:right around "Hi" on its own line.
        return cssAlignment is null
            ? markdown
            : $"<div style=\"text-align:{cssAlignment};\">\n{markdown}\n</div>";
    }

    private void EmitPreview(PreviewDocumentBuilder builder, ExportOptions options)
    {
        var hasManuscriptContent = false;
        foreach (SceneTreeVisit visit in SceneTreeTraversal.ExportSelection(Library.StoryScenePosition, options))
        {
            if (visit.Scene is { } scene)
            {
                EmitPreviewScene(scene, options, builder, ref hasManuscriptContent);
                continue;
            }

            // One heading run spans the whole folder name at offset 0 of the block.
            builder.AppendBlock(
                visit.Folder.Name,
                [new FormatRun(HeadingKindForDepth(visit.Depth), 0, visit.Folder.Name.Length, 0)]);
        }

        foreach (ExportSupplementalBlock block in ExportSupplementalContent.Collect(Library, options))
        {
            IReadOnlyList<FormatRun>? formats;
            switch (block.Kind)
            {
                case ExportSupplementalBlockKind.Heading:
                    formats =
                    [
                        new FormatRun(
                            HeadingKindForDepth(block.HeadingLevel),
                            0,
                            block.Text.Length,
                            0),
                    ];
                    break;
                case ExportSupplementalBlockKind.Label:
                    formats = [new FormatRun(FormatKind.Bold, 0, block.Text.Length, 0)];
                    break;
                case ExportSupplementalBlockKind.Prose:
                    // Prose formats pass through as is and may be null, which AppendBlock treats
                    // as no runs.
                    formats = block.Formats;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            var localFormats = formats;
            builder.AppendBlock(block.Text, localFormats);
        }
    }

    private static void EmitPreviewScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        PreviewDocumentBuilder builder,
        ref bool hasManuscriptContent)
    {
        if (options.DocumentProfile == ExportDocumentProfile.Manuscript)
        {
            EmitPreviewManuscriptScene(scene, options, builder, ref hasManuscriptContent);
            return;
        }

        EmitPreviewPlanningScene(scene, options, builder);
    }

    private static void EmitPreviewPlanningScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        PreviewDocumentBuilder builder)
    {
        builder.AppendBlock(scene.Title, [new FormatRun(FormatKind.Bold, 0, scene.Title.Length, 0)]);

        if (options.Detail is ExportDetail.Outline)
            return;

        if (!string.IsNullOrWhiteSpace(scene.Summary))
            builder.AppendBlock(scene.Summary);

        if (options.Detail is not ExportDetail.Full)
            return;

        if (scene.IsDraftSourced)
        {
            builder.AppendBlock(scene.Draft.Text, FormatSpanConverter.ToRuns(scene.Draft.Formats.Items));
            return;
        }

        foreach (Workspace.Items.Scenes.Data.BeatData beat in scene.Beats.Items)
        {
            if (!string.IsNullOrWhiteSpace(beat.Title))
                builder.AppendBlock(beat.Title, [new FormatRun(FormatKind.Italic, 0, beat.Title.Length, 0)]);
            if (!string.IsNullOrWhiteSpace(beat.Description))
                builder.AppendBlock(beat.Description);
        }
    }

    private static void EmitPreviewManuscriptScene(
        Workspace.Items.Scenes.Data.SceneData scene,
        ExportOptions options,
        PreviewDocumentBuilder builder,
        ref bool hasManuscriptContent)
    {
        // Unlike the Markdown path, a blank draft falls through here to the outline path.
        if (scene.IsDraftSourced && !string.IsNullOrWhiteSpace(scene.Draft.Text))
        {
            // The break goes before this scene's text, and only when an earlier scene emitted
            // content.
            if (hasManuscriptContent && options.InsertManuscriptSceneBreaks)
                builder.AppendSceneBreak();

            builder.AppendBlock(scene.Draft.Text, FormatSpanConverter.ToRuns(scene.Draft.Formats.Items));
            hasManuscriptContent = true;
            return;
        }

        if (!options.IncludeUndraftedManuscriptOutlines)
            return;

        var emittedOutline = false;
        foreach (Workspace.Items.Scenes.Data.BeatData beat in scene.Beats.Items)
        {
            var hasTitle = !string.IsNullOrWhiteSpace(beat.Title);
            var hasDescription = !string.IsNullOrWhiteSpace(beat.Description);

            // The break is added once, before the first beat that has a title or description.
            if (!emittedOutline && (hasTitle || hasDescription) && hasManuscriptContent && options.InsertManuscriptSceneBreaks)
                builder.AppendSceneBreak();

            if (hasTitle)
            {
                builder.AppendBlock(beat.Title, [new FormatRun(FormatKind.Italic, 0, beat.Title.Length, 0)]);
                emittedOutline = true;
            }

            if (hasDescription)
            {
                builder.AppendBlock(beat.Description);
                emittedOutline = true;
            }
        }

        // Beats that were all blank leave the flag unchanged, so they do not trigger a later
        // break.
        if (emittedOutline)
            hasManuscriptContent = true;
    }

    /// <summary>
    /// Depth 1 maps to Heading2 and every other depth to Heading3, the deepest heading kind, so
    /// Heading1 is never produced here.
    /// </summary>
    private static FormatKind HeadingKindForDepth(int depth) => depth switch
    {
        1 => FormatKind.Heading2,
        _ => FormatKind.Heading3,
    };

    /// <summary>
    /// Accumulates block text and shifts each block's block-relative runs into absolute document
    /// offsets; blocks must be appended in final order.
    /// </summary>
    private sealed class PreviewDocumentBuilder(ExportTextAlignment alignment)
    {
        private readonly System.Text.StringBuilder _text = new();
        private readonly List<FormatRun> _runs = [];

        internal void AppendSceneBreak()
        {
            // A scene break is an empty block with a zero-length run, so it still takes a gap on
            // each side.
            AppendBlock(string.Empty, [new FormatRun(FormatKind.SceneBreak, 0, 0, 0)]);
        }

        internal void AppendBlock(string text, IReadOnlyList<FormatRun>? localRuns = null)
        {
            // The gap is only inserted between blocks, never before the first.
            if (_text.Length > 0)
                _text.Append(PreviewBlockGap);

            var blockStart = _text.Length;
            _text.Append(text);

            if (localRuns is not null)
            {
                foreach (FormatRun run in localRuns)
                {
                    // With an explicit export alignment, the source's alignment runs are dropped
                    // and replaced by the uniform runs added below.
                    if (alignment != ExportTextAlignment.Preserve && FormatKinds.IsAlignment(run.Kind))
                        continue;

                    // Runs are block-relative, e.g. after "Title" and the two-character gap,
                    // blockStart is 7, so a run at 0 lands at 7.
                    _runs.Add(new FormatRun(run.Kind, blockStart + run.Start, run.Length, run.IndentLevel));
                }
            }

            // Added after the block's own runs, covering each paragraph of the text.
            foreach (FormatRun alignmentRun in AlignmentRuns(text, blockStart))
                _runs.Add(alignmentRun);
        }

        internal ExportedPreviewDocument ToDocument() => new(
            _text.ToString(),
            _runs);

        private IEnumerable<FormatRun> AlignmentRuns(string text, int blockStart)
        {
            if (AlignmentKind() is not { } kind)
                yield break;

            // Paragraph ranges are taken within the block text and then offset by blockStart.
            foreach (ParagraphRange paragraph in FormatRangeMath.EnumerateParagraphs(text, 0, text.Length))
                yield return new FormatRun(kind, blockStart + paragraph.Start, paragraph.Length, 0);
        }

        /// <summary>
        /// Preserve and any unlisted alignment yield null, so no alignment runs are added.
        /// </summary>
        private FormatKind? AlignmentKind() => alignment switch
        {
            ExportTextAlignment.Center => FormatKind.AlignCenter,
            ExportTextAlignment.Right => FormatKind.AlignRight,
            ExportTextAlignment.Justify => FormatKind.AlignJustify,
            _ => null,
        };
    }
}
