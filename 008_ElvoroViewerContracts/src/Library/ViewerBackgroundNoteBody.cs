/*
 * Holds a note's text with its format runs, annotations, image ids and optional comments.
 */
namespace Elvoro.Viewer.Contracts.Library;

public sealed record ViewerBackgroundNoteBody(
    Guid NoteId,
    string Text,
    ViewerFormatRun[] Runs,
    ViewerTextAnnotation[] Annotations,
    Guid[] ImageAssetIds,
    ViewerDraftComment[]? Comments = null);
