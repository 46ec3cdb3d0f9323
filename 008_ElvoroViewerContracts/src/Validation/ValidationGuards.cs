/*
 * Bounds checks for character ranges laid over a text: formatting runs, tag or note annotations,
 * and draft comments. Each method throws InvalidDataException at the first bad entry. Each
 * compares Start against text.Length minus Length rather than adding Start and Length.
 */
using Elvoro.Viewer.Contracts.Library;

namespace Elvoro.Viewer.Contracts.Validation;

internal static class ValidationGuards
{
    public static void ValidateFormatRuns(
        string text,
        IReadOnlyList<ViewerFormatRun> runs)
    {
        // A null list, or a list holding a null run, fails before any run is read.
        if (runs is null || runs.Any(run => run is null))
        {
            throw new InvalidDataException(
                "Viewer formatted text has no run collection.");
        }
        foreach (ViewerFormatRun run in runs)
        {
            // Zero-length runs pass. For text of length 10, Start 8 with Length 2 passes because 8
            // is not above 8, while Length 3 fails because 8 is above 7.
            if (!Enum.IsDefined(run.Kind) || run.Start < 0
                || run.Length < 0 || run.IndentLevel < 0
                || run.Start > text.Length - run.Length)
            {
                throw new InvalidDataException(
                    "Viewer formatting run lies outside its text.");
            }
        }
    }

    public static void ValidateTextAnnotations(
        string text,
        IReadOnlyList<ViewerTextAnnotation> annotations,
        IReadOnlySet<Guid> tagIds,
        IReadOnlySet<Guid>? noteIds = null)
    {
        if (annotations is null || annotations.Any(
            annotation => annotation is null))
        {
            throw new InvalidDataException(
                "Viewer formatted text has no annotation collection.");
        }
        // Without a note set, every note annotation fails, because the empty set contains nothing.
        IReadOnlySet<Guid> attachedIds = noteIds ?? new HashSet<Guid>();
        foreach (ViewerTextAnnotation annotation in annotations)
        {
            bool validTag = annotation.TagId is { } tagId
                && tagId != Guid.Empty && tagIds.Contains(tagId);
            bool validNote = annotation.NoteId is { } noteId
                && noteId != Guid.Empty && attachedIds.Contains(noteId);
            // An annotation must carry exactly one of TagId or NoteId, and that id must be
            // non-empty and known. Its range must be non-empty and lie inside the text.
            if (annotation.TagId.HasValue == annotation.NoteId.HasValue
                || !(validTag || validNote) || annotation.Start < 0
                || annotation.Length <= 0 || annotation.Length > text.Length
                || annotation.Start > text.Length - annotation.Length)
            {
                throw new InvalidDataException(
                    "Viewer text annotation is invalid or lies outside its text.");
            }
        }
    }

    public static void ValidateDraftComments(
        string text,
        IReadOnlyList<ViewerDraftComment>? comments)
    {
        // A null comment list means there are no comments, so it passes.
        if (comments is null) return;
        if (comments.Any(comment => comment is null))
        {
            throw new InvalidDataException(
                "Viewer draft comment collection contains a missing record.");
        }
        foreach (ViewerDraftComment comment in comments)
        {
            // An empty Body and a zero-length range are both allowed.
            if (comment.Body is null || comment.Start < 0
                || comment.Length < 0 || comment.Length > text.Length
                || comment.Start > text.Length - comment.Length)
            {
                throw new InvalidDataException(
                    "Viewer draft comment is invalid or lies outside its text.");
            }
        }
    }
}
