/*
 * Builds Word .docx files in memory from export snapshots of a story library. CaptureSnapshot
 * records the tree visits and supplemental blocks. CompileDocument then creates the package with
 * main document, styles and numbering parts, hands the body and a comments collection to an emit
 * callback, and adds a comments part only when comments were appended. Scenes are written either
 * as manuscript prose, with optional break markers between scenes, or as planning outlines whose
 * depth follows the detail level. Draft comments are anchored by rebuilding paragraph runs around
 * comment offsets, and one id counter is passed by ref through a document's emission so comment
 * ids stay distinct within it.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Text;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export.Docx;

using Docx = DocumentFormat.OpenXml.Wordprocessing;

/// <summary>
/// Holds the captured visits and supplemental blocks so they can be compiled later. Its constructor
/// is internal, so code outside this assembly can only obtain one through CaptureSnapshot.
/// </summary>
public sealed class DocxExportSnapshot
{
    internal DocxExportSnapshot(
        IReadOnlyList<ExportTreeVisit> visits,
        IReadOnlyList<ExportSupplementalBlock> supplemental)
    {
        Visits = visits;
        Supplemental = supplemental;
    }

    internal IReadOnlyList<ExportTreeVisit> Visits { get; }
    internal IReadOnlyList<ExportSupplementalBlock> Supplemental { get; }
}

public sealed class DocxExportService
{
    /// <summary>
    /// Fixed relationship ids; each part CompileDocument creates gets its own, so the four never
    /// collide within one package.
    /// </summary>
    private const string MainDocumentRelationshipId = "rId1";
    private const string StylesRelationshipId = "rId2";
    private const string NumberingRelationshipId = "rId3";
    private const string CommentsRelationshipId = "rId4";

    private readonly LibraryManager _library;
    private readonly DocxEmitter _emitter;

    public DocxExportService(LibraryManager library)
    {
        _library = library;
        _emitter = new DocxEmitter();
    }

    /// <summary>
    /// Captures and compiles in a single call; callers that need the capture kept apart from the
    /// compile use the two public steps.
    /// </summary>
    public byte[] Export(ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return Export(CaptureSnapshot(options), options);
    }

    public DocxExportSnapshot CaptureSnapshot(ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Visits come from the library's story scene position filtered by the options; the
        // supplemental blocks are collected separately from the same library and options.
        var visits = ExportTreeVisit.Capture(
            SceneTreeTraversal.ExportSelection(_library.StoryScenePosition, options),
            _library);
        var supplemental = ExportSupplementalContent.Collect(_library, options);
        return new DocxExportSnapshot(visits, supplemental);
    }

    public byte[] Export(DocxExportSnapshot snapshot, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(options);

        return CompileDocument(options, (body, comments) =>
        {
            // The comment id counter starts at zero for each document, so ids are unique only
            // within one file.
            var nextCommentId = 0;
            EmitBody(
                body,
                snapshot.Visits,
                snapshot.Supplemental,
                options,
                comments,
                ref nextCommentId);
        });
    }

    public byte[] CompileScene(ExportSceneSnapshot scene, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(options);

        return CompileDocument(options, (body, comments) =>
        {
            var nextCommentId = 0;
            // Starting at false means the scene is never preceded by a scene-break marker.
            var hasManuscriptContent = false;
            EmitScene(scene, options, body, comments, ref nextCommentId, ref hasManuscriptContent);
        });
    }

    internal byte[] CompileSupplementalDocument(
        IReadOnlyList<ExportSupplementalBlock> supplemental,
        ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(supplemental);
        ArgumentNullException.ThrowIfNull(options);

        return CompileDocument(options, (body, comments) =>
        {
            var nextCommentId = 0;
            // An empty visit list means only the supplemental blocks reach the body.
            EmitBody(
                body,
                [],
                supplemental,
                options,
                comments,
                ref nextCommentId);
        });
    }

    private byte[] CompileDocument(
        ExportOptions options,
        Action<Docx.Body, Comments> emit)
    {
        // ToArray runs after the inner using block ends, because the package is written into the
        // stream when the document is disposed.
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(
            stream,
            WordprocessingDocumentType.Document))
        {
            var mainPart = document.AddMainDocumentPart();
            // The main part is forced to rId1 so its id is fixed rather than generated.
            document.ChangeIdOfPart(mainPart, MainDocumentRelationshipId);
            mainPart.Document = new Docx.Document(new Docx.Body());

            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>(StylesRelationshipId);
            stylesPart.Styles = _emitter.BuildStyles(options);

            var numberingPart = mainPart.AddNewPart<NumberingDefinitionsPart>(NumberingRelationshipId);
            numberingPart.Numbering = _emitter.BuildNumbering();

            var comments = new Comments();
            emit(mainPart.Document.Body!, comments);
            // A document whose emission appended no comments gets no comments part at all.
            if (comments.HasChildren)
            {
                var commentsPart = mainPart.AddNewPart<WordprocessingCommentsPart>(CommentsRelationshipId);
                commentsPart.Comments = comments;
            }
        }

        return stream.ToArray();
    }

    private void EmitBody(
        Docx.Body body,
        IReadOnlyList<ExportTreeVisit> visits,
        IReadOnlyList<ExportSupplementalBlock> supplemental,
        ExportOptions options,
        Comments comments,
        ref int nextCommentId)
    {
        // One flag is shared by every scene in the visit list, so a break marker goes only between
        // scenes that produced content, never before the first.
        var hasManuscriptContent = false;
        foreach (var visit in visits)
        {
            if (visit.Scene is { } scene)
            {
                EmitScene(scene, options, body, comments, ref nextCommentId, ref hasManuscriptContent);
            }
            else
            {
                // A visit without a scene is a folder and becomes a heading at the visit's depth.
                body.AppendChild(
                    _emitter.HeadingParagraph(visit.Depth, visit.Folder.Name, options.TextAlignment, options));
            }
        }

        foreach (var block in supplemental)
        {
            switch (block.Kind)
            {
                case ExportSupplementalBlockKind.Heading:
                    body.AppendChild(_emitter.HeadingParagraph(
                        block.HeadingLevel,
                        block.Text,
                        options.TextAlignment,
                        options));
                    break;
                case ExportSupplementalBlockKind.Label:
                    body.AppendChild(_emitter.BoldLineParagraph(
                        block.Text,
                        options.TextAlignment,
                        options));
                    break;
                case ExportSupplementalBlockKind.Prose:
                    var proseParagraphs = _emitter.EmitProse(
                        block.Text,
                        block.Formats ?? [],
                        options.TextAlignment,
                        options);
                    // Comments are applied before the paragraphs are appended because
                    // ApplyComments rebuilds their runs in place.
                    if (options.IncludeDocxComments)
                    {
                        ApplyComments(
                            proseParagraphs,
                            block.Text,
                            block.Comments ?? [],
                            comments,
                            ref nextCommentId);
                    }

                    foreach (var paragraph in proseParagraphs)
                    {
                        body.AppendChild(paragraph);
                    }

                    break;
                default:
                    // Any block kind outside the three handled ones stops the export with an
                    // exception.
                    throw new ArgumentOutOfRangeException();
            }
        }
    }

    private void EmitScene(
        ExportSceneSnapshot scene,
        ExportOptions options,
        Docx.Body body,
        Comments comments,
        ref int nextCommentId,
        ref bool hasManuscriptContent)
    {
        // The Manuscript profile writes prose only; every other profile falls through to the
        // planning layout.
        if (options.DocumentProfile == ExportDocumentProfile.Manuscript)
        {
            EmitManuscriptScene(scene, options, body, comments, ref nextCommentId, ref hasManuscriptContent);
            return;
        }

        EmitPlanningScene(scene, options, body, comments, ref nextCommentId);
    }

    private void EmitPlanningScene(
        ExportSceneSnapshot scene,
        ExportOptions options,
        Docx.Body body,
        Comments comments,
        ref int nextCommentId)
    {
        // The bold title is always written. Outline detail stops there, other levels add the
        // italic summary, and only Full adds draft prose or beats.
        body.AppendChild(_emitter.BoldLineParagraph(scene.Title, options.TextAlignment, options));
        if (options.Detail == ExportDetail.Outline)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(scene.Summary))
        {
            foreach (var paragraph in _emitter.PlainParagraphs(
                scene.Summary, options.TextAlignment, options, italic: true))
            {
                body.AppendChild(paragraph);
            }
        }

        if (options.Detail != ExportDetail.Full)
        {
            return;
        }

        // Here a draft-sourced scene uses its draft even when the text is blank, and its beats are
        // skipped.
        if (scene.IsDraftSourced)
        {
            foreach (var paragraph in EmitDraftProse(
                scene, scene.DraftFormats, options, comments, ref nextCommentId))
            {
                body.AppendChild(paragraph);
            }

            return;
        }

        foreach (var beat in scene.Beats)
        {
            body.AppendChild(_emitter.ItalicLineParagraph(beat.Title, options.TextAlignment, options));
            if (!string.IsNullOrWhiteSpace(beat.Description))
            {
                foreach (var paragraph in _emitter.PlainParagraphs(
                    beat.Description, options.TextAlignment, options, italic: true))
                {
                    body.AppendChild(paragraph);
                }
            }
        }
    }

    private void EmitManuscriptScene(
        ExportSceneSnapshot scene,
        ExportOptions options,
        Docx.Body body,
        Comments comments,
        ref int nextCommentId,
        ref bool hasManuscriptContent)
    {
        var sceneBody = BuildManuscriptSceneBody(
            scene,
            options,
            comments,
            ref nextCommentId);
        // A scene with no paragraphs adds nothing, not even a break, and leaves the flag
        // unchanged.
        if (sceneBody.Count == 0)
        {
            return;
        }

        // Example: scenes A with content, B empty, C with content give A, one break, then C, since
        // B never sets the flag.
        if (hasManuscriptContent && options.InsertManuscriptSceneBreaks)
        {
            // The marker is centered whatever alignment the options request; only the first
            // paragraph the emitter returns is used.
            body.AppendChild(_emitter.PlainParagraphs(
                "* * *",
                ExportTextAlignment.Center,
                options,
                italic: false)[0]);
        }

        foreach (var paragraph in sceneBody)
        {
            body.AppendChild(paragraph);
        }

        hasManuscriptContent = true;
    }

    private IReadOnlyList<Docx.Paragraph> BuildManuscriptSceneBody(
        ExportSceneSnapshot scene,
        ExportOptions options,
        Comments comments,
        ref int nextCommentId)
    {
        // Draft text is used only when the scene is draft-sourced and the text is not blank.
        // Otherwise the beat outline is used, and only if the options allow undrafted outlines.
        if (scene.IsDraftSourced && !string.IsNullOrWhiteSpace(scene.DraftText))
        {
            return EmitDraftProse(scene, scene.DraftFormats, options, comments, ref nextCommentId);
        }

        if (!options.IncludeUndraftedManuscriptOutlines)
        {
            return [];
        }

        var paragraphs = new List<Docx.Paragraph>();
        foreach (var beat in scene.Beats)
        {
            // Blank beat titles and descriptions are skipped, so a scene whose beats are all blank
            // yields an empty list and is dropped.
            if (!string.IsNullOrWhiteSpace(beat.Title))
            {
                paragraphs.Add(_emitter.ItalicLineParagraph(beat.Title, options.TextAlignment, options));
            }

            if (!string.IsNullOrWhiteSpace(beat.Description))
            {
                paragraphs.AddRange(_emitter.PlainParagraphs(
                    beat.Description, options.TextAlignment, options, italic: true));
            }
        }

        return paragraphs;
    }

    private IReadOnlyList<Docx.Paragraph> EmitDraftProse(
        ExportSceneSnapshot scene,
        IReadOnlyList<FormatRun> runs,
        ExportOptions options,
        Comments comments,
        ref int nextCommentId)
    {
        var paragraphs = _emitter.EmitProse(
            scene.DraftText,
            runs,
            options.TextAlignment,
            options);
        // Without the comments option, the paragraphs come back exactly as the emitter built them.
        if (!options.IncludeDocxComments)
        {
            return paragraphs;
        }

        ApplyComments(
            paragraphs,
            scene.DraftText,
            scene.DraftComments,
            comments,
            ref nextCommentId);
        return paragraphs;
    }

    /// <summary>
    /// Turns draft comments into Word comments anchored to character offsets in text. Comments are
    /// first clipped and numbered. Then each emitted paragraph touched by a comment has its runs
    /// split at every comment start and end, with range markers placed at those offsets.
    /// </summary>
    private static void ApplyComments(
        IReadOnlyList<Docx.Paragraph> paragraphs,
        string text,
        IReadOnlyList<ExportDraftCommentSnapshot> sourceComments,
        Comments comments,
        ref int nextCommentId)
    {
        // A local copy is needed because a lambda cannot capture a ref parameter; ids are handed
        // out in source order to the comments that pass the first filter.
        var nextId = nextCommentId;
        // Comments that start before zero, have no length, or start past the text are dropped.
        // Ends are clamped to the text, so with length 10 a comment spanning 8 to 13 becomes 8 to
        // 10.
        var ranges = sourceComments
            .Where(comment => comment.Start >= 0 && comment.Length > 0 && comment.Start < text.Length)
            .Select(comment => (
                Comment: comment,
                WordId: nextId++,
                Start: comment.Start,
                End: Math.Min(text.Length, comment.End)))
            .Where(range => range.End > range.Start)
            .ToList();
        // ToList has already run the Select, so nextId now holds the next free id for later blocks
        // and scenes.
        nextCommentId = nextId;

        foreach (var range in ranges)
        {
            comments.AppendChild(new Comment(new Docx.Paragraph(new Docx.Run(
                new Docx.Text(range.Comment.Body)
                {
                    Space = SpaceProcessingModeValues.Preserve
                })))
            {
                // A blank author is replaced by "Elvoro"; the id written here matches the markers
                // emitted below.
                Id = range.WordId.ToString(),
                Author = string.IsNullOrWhiteSpace(range.Comment.Author)
                    ? "Elvoro"
                    : range.Comment.Author,
                Date = range.Comment.CreatedAt,
            });
        }

        // Source paragraphs are paired with emitted paragraphs by index, and only as many as both
        // lists hold are processed.
        var sourceRanges = FormatRangeMath.EnumerateParagraphs(text, 0, text.Length);
        for (var index = 0; index < Math.Min(paragraphs.Count, sourceRanges.Count); index++)
        {
            var paragraph = paragraphs[index];
            var sourceRange = sourceRanges[index];
            // The comparisons are inclusive, so a comment that only touches a paragraph's start or
            // end offset still counts as overlapping it.
            var overlapping = ranges
                .Where(range => range.Start <= sourceRange.End && range.End >= sourceRange.Start)
                .ToList();
            // Paragraphs no comment touches keep their original runs untouched.
            if (overlapping.Count == 0)
            {
                continue;
            }

            // Only runs are detached; other children of the paragraph stay, and the rebuilt runs
            // and markers are appended after them.
            var originalRuns = paragraph.Elements<Docx.Run>().ToList();
            foreach (var run in originalRuns)
            {
                run.Remove();
            }

            var sourceOffset = sourceRange.Start;
            // Ends are emitted before starts at the same offset, so a comment closing where
            // another opens is closed first.
            EmitBoundary(paragraph, overlapping, sourceOffset, opening: false);
            EmitBoundary(paragraph, overlapping, sourceOffset, opening: true);

            foreach (var originalRun in originalRuns)
            {
                var runText = originalRun.InnerText;
                // Each run is mapped to the span starting at the current offset with the run's
                // text length, capped at the paragraph end.
                var runEnd = Math.Min(sourceRange.End, sourceOffset + runText.Length);
                // Example: a run spanning 10 to 20 with comments 12 to 15 and 15 to 30 gives split
                // points 12, 15 and 20, so the pieces are 10 to 12, 12 to 15 and 15 to 20.
                var splitPoints = overlapping
                    .SelectMany(range => new[] { range.Start, range.End })
                    .Where(offset => offset > sourceOffset && offset < runEnd)
                    .Append(runEnd)
                    .Distinct()
                    .OrderBy(offset => offset)
                    .ToList();

                var localStart = sourceOffset;
                foreach (var splitEnd in splitPoints)
                {
                    if (splitEnd > localStart)
                    {
                        var splitRun = new Docx.Run();
                        if (originalRun.RunProperties is not null)
                        {
                            // The properties are deep-cloned so each piece keeps the run's
                            // formatting without sharing one node between runs.
                            splitRun.RunProperties =
                                (Docx.RunProperties)originalRun.RunProperties.CloneNode(true);
                        }

                        // Piece text is sliced from the source string rather than from the old
                        // run, with spaces preserved.
                        splitRun.AppendChild(new Docx.Text(text[localStart..splitEnd])
                        {
                            Space = SpaceProcessingModeValues.Preserve
                        });
                        paragraph.AppendChild(splitRun);
                    }

                    // After each piece, comments ending at the split point close and those
                    // starting there open; at the run end nothing matches unless a comment has a
                    // boundary exactly there.
                    EmitBoundary(paragraph, overlapping, splitEnd, opening: false);
                    EmitBoundary(paragraph, overlapping, splitEnd, opening: true);
                    localStart = splitEnd;
                }

                // The next run begins where this one ended, keeping offsets in step with the
                // source text.
                sourceOffset = runEnd;
            }
        }
    }

    /// <summary>
    /// Appends comment markers for every range whose start (opening) or end (closing) equals
    /// offset. Starts are ordered by end descending, so a longer range opens before a shorter one
    /// sharing its start, and ends are ordered by start ascending.
    /// </summary>
    private static void EmitBoundary(
        Docx.Paragraph paragraph,
        IReadOnlyList<(ExportDraftCommentSnapshot Comment, int WordId, int Start, int End)> ranges,
        int offset,
        bool opening)
    {
        foreach (var range in ranges.Where(range => (opening ? range.Start : range.End) == offset)
                     .OrderBy(range => opening ? -range.End : range.Start))
        {
            if (opening)
            {
                paragraph.AppendChild(new CommentRangeStart { Id = range.WordId.ToString() });
            }
            else
            {
                // Each range end is followed by a run holding a comment reference with the same
                // id, which ties the range to its entry in the comments part.
                paragraph.AppendChild(new CommentRangeEnd { Id = range.WordId.ToString() });
                paragraph.AppendChild(new Docx.Run(new CommentReference
                {
                    Id = range.WordId.ToString()
                }));
            }
        }
    }
}
