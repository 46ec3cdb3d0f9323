/*
 * Turns the story's scene tree into Fountain screenplay text in two steps: CaptureSnapshot fixes
 * the list of visits to export, then Export walks that list in order and appends one block per
 * item, with a blank line between blocks. A visit without a scene is written as a bold folder
 * heading. A scene takes one of two layouts. The planning layout writes the title, then the
 * summary and beats or draft depending on the detail level. The manuscript layout writes the draft
 * body or, if enabled, a beat outline, with an optional metadata scene heading and break markers
 * between non-empty scenes.
 */
using System.Text;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.Core.Text;

namespace Elvoro.AppDomain.Export.Fountain;

/// <summary>Captured scene tree selection for a Fountain export.</summary>
public sealed class FountainExportSnapshot
{
    /// <summary>
    /// Only code in the same assembly can build a snapshot, so outside callers obtain one from
    /// CaptureSnapshot.
    /// </summary>
    internal FountainExportSnapshot(IReadOnlyList<ExportTreeVisit> visits)
    {
        Visits = visits;
    }

    internal IReadOnlyList<ExportTreeVisit> Visits { get; }
}

/// <summary>Emits the story as a screenplay in Fountain format.</summary>
public sealed class FountainExportService
{
    private LibraryManager _library;
    /// <summary>
    /// Fountain centered-text markup, written only between two manuscript scenes that both produced
    /// a body.
    /// </summary>
    private const string SceneBreakMarker = ">* * *<";

    public FountainExportService(LibraryManager library)
    {
        _library = library;
    }
    public string Export(ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return Export(CaptureSnapshot(options), options);
    }

    public FountainExportSnapshot CaptureSnapshot(ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new FountainExportSnapshot(ExportTreeVisit.Capture(
            SceneTreeTraversal.ExportSelection(_library.StoryScenePosition, options), _library));
    }

    public string Export(FountainExportSnapshot snapshot, ExportOptions options)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(options);
        StringBuilder builder = new();
        EmitFountain(builder, snapshot.Visits, options);
        // AppendBlock only writes separators before a block, so TrimEnd only strips whitespace
        // that a block itself ends with.
        return builder.ToString().TrimEnd();
    }

    private void EmitFountain(StringBuilder builder, IReadOnlyList<ExportTreeVisit> visits, ExportOptions options)
    {
        // One flag is shared across all scenes, so the first non-empty manuscript scene gets no
        // break marker; folder headings do not reset it.
        bool hasManuscriptContent = false;
        foreach (ExportTreeVisit visit in visits)
        {
            if (visit.Scene is { } scene)
            {
                EmitScene(scene, options, builder, ref hasManuscriptContent);
            }
            else
            {
                // Folder is dereferenced with !, so every visit must carry either a scene or a
                // folder.
                AppendBlock(builder, "**" + visit.Folder!.Name + "**");
            }
        }
    }

    private void EmitScene(
        ExportSceneSnapshot scene,
        ExportOptions options,
        StringBuilder builder,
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
        ExportSceneSnapshot scene,
        ExportOptions options,
        StringBuilder builder)
    {
        AppendBlock(builder, "**" + scene.Title + "**");

        // A Detail equal to the enum's default value stops after the bold title.
        if (options.Detail == default) return;

        if (!string.IsNullOrWhiteSpace(scene.Summary))
        {
            AppendBlock(builder, scene.Summary);
        }

        // Only Full goes on to the draft or beat body; other non-default levels end after the
        // summary.
        if (options.Detail != ExportDetail.Full) return;

        // A draft-sourced scene prints its serialized draft in place of its beats.
        if (scene.IsDraftSourced)
        {
            AppendBlock(builder, FountainSerializer.ToFountain(scene.DraftText, scene.DraftFormats));
            return;
        }

        foreach (ExportBeatSnapshot beat in scene.Beats)
        {
            AppendBlock(builder, "*" + beat.Title + "*");
            if (!string.IsNullOrWhiteSpace(beat.Description))
            {
                AppendBlock(builder, beat.Description);
            }
        }
    }

    private void EmitManuscriptScene(
        ExportSceneSnapshot scene,
        ExportOptions options,
        StringBuilder builder,
        ref bool hasManuscriptContent)
    {
        string body = BuildManuscriptSceneBody(scene, options);
        // A blank body, such as an undrafted scene with outlines turned off, writes nothing and
        // leaves the flag unchanged, so no stray marker appears.
        if (string.IsNullOrWhiteSpace(body)) return;

        if (hasManuscriptContent && options.InsertManuscriptSceneBreaks)
            AppendBlock(builder, SceneBreakMarker);

        AppendBlock(builder, body);
        hasManuscriptContent = true;
    }

    private static string BuildManuscriptSceneBody(ExportSceneSnapshot scene, ExportOptions options)
    {
        // The draft is used only when its text is non-blank; otherwise the scene falls through to
        // the outline option.
        if (scene.IsDraftSourced && !string.IsNullOrWhiteSpace(scene.DraftText))
        {
            string draftBody = FountainSerializer.ToFountain(scene.DraftText, scene.DraftFormats);
            return PrependMetadataSceneHeading(scene, options, scene.DraftFormats, draftBody);
        }

        if (!options.IncludeUndraftedManuscriptOutlines) return string.Empty;

        List<string> blocks = [];
        foreach (ExportBeatSnapshot beat in scene.Beats)
        {
            if (!string.IsNullOrWhiteSpace(beat.Title)) blocks.Add("*" + beat.Title + "*");
            if (!string.IsNullOrWhiteSpace(beat.Description)) blocks.Add(beat.Description);
        }
        string manuscriptBody = string.Join("\n\n", blocks);
        // Outline bodies pass no format runs, so they never count as already having a scene
        // heading.
        return PrependMetadataSceneHeading(scene, options, [], manuscriptBody);
    }

    private static string PrependMetadataSceneHeading(
        ExportSceneSnapshot scene,
        ExportOptions options,
        IReadOnlyList<VisualCore.Text.FormatRun> sceneRuns,
        string body)
    {
        // No heading is added when the option is off or when the draft already contains a
        // scene-heading run.
        if (!options.IncludeFountainMetadataSceneHeadings || sceneRuns.Any(run => run.Kind == VisualCore.Text.FormatKind.SceneHeading))
            return body;

        List<string> pieces = new(capacity: 2);
        if (scene.FirstLocationName.Length>0)
        {
            pieces.Add(scene.FirstLocationName.ToUpperInvariant());
        }
        if (scene.PovName.Length>0)
        {
            pieces.Add("POV: " + scene.PovName.ToUpperInvariant());
        }
        if (pieces.Count == 0)
        {
            return body;
        }

        // A leading '.' forces a Fountain scene heading; location "Kitchen" and POV "Narrator"
        // give ".KITCHEN — POV: NARRATOR".
        string heading = "." + string.Join(" — ", pieces);
        return string.IsNullOrWhiteSpace(body) ? heading : heading + "\n\n" + body;
    }

    private static void AppendBlock(StringBuilder builder, string block)
    {
        // The separator goes only between blocks, so the output never starts with a blank line.
        if (builder.Length > 0) builder.Append("\n\n");
        builder.Append(block);
    }
}
