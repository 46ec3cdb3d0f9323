using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.StoryPosition;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.VisualCore.Text;

namespace Elvoro.AppDomain.Export;

/// <summary>A pinned, one-shot snapshot of one draft comment (see [D.105]).</summary>
public sealed record ExportDraftCommentSnapshot(string Body, string Author, DateTime CreatedAt, int Start, int Length)
{
    /// <summary>
    /// This is the exclusive end offset into the draft text. For example, Start 10 and Length 5
    /// give End 15, so the comment covers characters 10 to 14. A zero Length gives End equal to
    /// Start.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// A pinned, one-shot snapshot of one scene for a prospective export. Captured by
/// <see cref="Capture"/> from live <see cref="SceneData"/>; never updates as the writer keeps
/// editing — re-export produces a fresh snapshot. Deliberately kinship-shaped (see
/// <see cref="ExportManager"/>): a future reorganization surface assembles its own trees from
/// this same type.
/// </summary>
public sealed record ExportSceneSnapshot(
    string Title,
    string Summary,
    bool IsDraftSourced,
    string DraftText,
    /// <summary>
    /// Main-editor-format runs spanning <see cref="DraftText"/>, converted once at capture like
    /// <see cref="DraftText"/> from the live stores: a draft-sourced scene's bound draft
    /// strip (see [D.78]), else its <see cref="SceneData.ShadowDraft"/> strip. Integer
    /// colors: consumers convert to their own color type at the last moment.
    /// </summary>
    IReadOnlyList<FormatRun> DraftFormats,
    IReadOnlyList<ExportDraftCommentSnapshot> DraftComments,
    IReadOnlyList<ExportBeatSnapshot> Beats,
    /// <summary>This scene's resolved location (first present; else blank — an unanswered
    /// field, never a dangling count, [D.21]). Values over names: a consumer that wants
    /// a marker convention wraps this in <see cref="ExportVariableNames.Location"/>.</summary>
    string FirstLocationName,
    string PovName)
{
    /// <summary>
    /// Captures a snapshot from live scene data: the materialized draft text and its
    /// comments (the draft-sourced binding used everywhere else, [D.78]), the beat graph in
    /// its localized per-scene order, and the resolved name of the scene's first present
    /// location (a read-time derivation, [D.21]) and its resolved PoV character.
    /// </summary>
    public static ExportSceneSnapshot Capture(SceneData scene, LibraryManager library)
    {
        // Both null checks run before any field is read, so a null argument throws
        // ArgumentNullException rather than a later NullReferenceException.
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(library);
        // Every list is copied into a new list here, so later edits to the scene's draft, comments
        // or beats cannot reach the snapshot. Titles, text and names are strings, which are
        // immutable in .NET, so holding them directly is enough.
        return new ExportSceneSnapshot(
            scene.Title,
            scene.Summary,
            scene.IsDraftSourced,
            scene.Draft.Text,
            FormatSpanConverter.ToRuns(scene.Draft.Formats.Items),
            scene.Draft.Comments.Items
                .Select(comment => new ExportDraftCommentSnapshot(
                    comment.Body, comment.Author, comment.CreatedAt, comment.Start, comment.Length))
                .ToList(),
            scene.Beats.Items
                .Select(beat => new ExportBeatSnapshot(beat.Title, beat.Description))
                .ToList(),
            scene.Locations().FirstOrDefault()?.Name?.Trim() ?? string.Empty,
            library.Registry.FindTag(scene.PovCharacterId)?.Name?.Trim() ?? string.Empty);
    }
}

/// <summary>
/// One location of a pinned story-tree snapshot (see
/// <see cref="ExportManager.TryCaptureStoryTreeSnapshot"/>): a folder with its resolved
/// depth + index, or a scene with its pinned <see cref="ExportSceneSnapshot"/>. The closed
/// "What should be exported" slice's value.
/// </summary>
public readonly record struct ExportTreeVisit(
    SceneTreeNodeKind Kind,
    SceneFolder Folder,
    SceneFolder? Parent,
    int Depth,
    int Index,
    ExportSceneSnapshot? Scene)
{
    /// <summary>
    /// Kind is compared against Scene and Folder only. Any other kind value is neither, so a
    /// consumer should not treat "not a scene" as meaning "is a folder".
    /// </summary>
    public bool IsScene => Kind == SceneTreeNodeKind.Scene;

    public bool IsFolder => Kind == SceneTreeNodeKind.Folder;

    /// <summary>Converts pinned tree visits to export visits, in order.</summary>
    public static IReadOnlyList<ExportTreeVisit> Capture(
        IEnumerable<SceneTreeVisit> visits,
        LibraryManager library)
    {
        ArgumentNullException.ThrowIfNull(visits);
        ArgumentNullException.ThrowIfNull(library);
        // ToList runs every scene capture now, so all scenes are pinned at the same moment. A lazy
        // Select would capture each scene only when it was enumerated, possibly after further
        // edits, and could capture it again on each enumeration.
        return visits
            .Select(visit => new ExportTreeVisit(
                visit.Kind, visit.Folder, visit.Parent, visit.Depth, visit.Index,
                visit.Scene is { } scene ? ExportSceneSnapshot.Capture(scene, library) : null))
            .ToList();
    }
}
