/*
 * Converts background notes between live BackgroundNote objects and their JSON records. Serialize
 * writes the id, title, image ids and the full draft. On load the base class deserializes each
 * record and passes the DTO to Extract, which builds the note, links its images from the pool,
 * validates and adds formats and comments, rebuilds snapshots and registers the note. Annotations
 * are deferred to Assemble, which the base's AssembleAll calls later for each buffered DTO, so
 * annotation targets are checked against the pool rather than at extract time.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Background;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Serializers.Text;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Background;

/// <summary>Serializes a <c>BackgroundNote</c>: identity and title, referenced image ids, and the canonical draft with its snapshots.</summary>
internal sealed class BackgroundNoteSerializer : EntitySerializer<BackgroundNote, BackgroundNoteDto>
{
    public override int Layer => 9;

    public override string RecordKind => "entity.background-note";

    /// <summary>
    /// Annotations are written here with everything else, although on load they are restored in
    /// Assemble, not in Extract.
    /// </summary>
    protected override BackgroundNoteDto Serialize(BackgroundNote domain) => new()
    {
        Id = domain.Id.Value,
        Title = domain.Title,
        ImageIds = domain.Images.Items.Select(image => image.Id.Value).ToList(),
        Draft = new BackgroundNoteDraftDto
        {
            Text = domain.Draft.Text,
            Annotations = domain.Draft.Annotations.Items.Select(TextDtoMap.ToDto).ToList(),
            Formats = domain.Draft.Formats.Items.Select(TextDtoMap.ToDto).ToList(),
            Comments = domain.Draft.Comments.Items.Select(TextDtoMap.ToDto).ToList(),
            Snapshots = domain.Draft.Snapshots.Items.Select(TextDtoMap.ToDto).ToList()
        }
    };

    protected override BackgroundNote Extract(BackgroundNoteDto dto, ObjectPool pool)
    {
        var note = new BackgroundNote(new BackgroundNoteId(dto.Id), dto.Title);

        // Each referenced image must already be registered in the pool; one missing id aborts the
        // whole load rather than dropping the image.
        foreach (var imageId in dto.ImageIds)
        {
            if (!pool.TryGet<ImageAsset>(imageId, out var image))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} references missing ImageAsset {imageId}.");
            }
            note.Images.Add(image);
        }

        // A record without a draft is rejected outright; the second argument names the operation,
        // which the exception stores as its Layer.
        var draft = dto.Draft
            ?? throw new Elvoro.Persistence.SaveFeatures.PersistenceException($"BackgroundNote {dto.Id:D} is missing its canonical draft.", "extract canonical BackgroundNote record");
        // Text is set first; every span check below measures against the record's text length.
        note.Draft.Text = draft.Text;
        foreach (var formatDto in draft.Formats)
        {
            // Strict parsing rejects an unknown format kind here, whereas the snapshot loop below
            // skips one silently.
            if (!StrictEnum.TryParseStrict<Elvoro.VisualCore.Text.FormatKind>(formatDto.Kind, out var kind))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} FormatSpan {formatDto.Id} has unknown format kind '{formatDto.Kind}'.");
            }
            // Only inline kinds get their bounds checked; other kinds are added without a span
            // check.
            if (Elvoro.VisualCore.Text.FormatKinds.IsInline(kind) && LiveSpanValidation.IsInvalid(formatDto.Start, formatDto.Length, draft.Text.Length))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} FormatSpan {formatDto.Id} has an invalid span [{formatDto.Start},{formatDto.Start + formatDto.Length}) for text length {draft.Text.Length}.");
            }
            // The birth sequence is resolved against the draft as it grows, so formats, comments
            // and annotations share one sequence in the order they are added.
            int birth = BirthSequenceLoad.Resolve(note.Draft, formatDto.BirthSequence);
            note.Draft.Formats.Add(new FormatSpan(new FormatSpanId(formatDto.Id), kind, formatDto.Start, formatDto.Length, formatDto.IndentLevel, formatDto.ColorHex, birthSequence: birth));
        }

        // A given valued inline kind never overlaps itself.
        var spansByKind = new Dictionary<Elvoro.VisualCore.Text.FormatKind, List<FormatSpan>>();
        // Sorting by start keeps the check deterministic; spans are half-open, so [2,5) and [4,7)
        // overlap because 2 < 7 and 4 < 5, while [2,5) and [5,8) do not because 5 < 5 is false.
        foreach (var span in note.Draft.Formats.Items.Where(span => Elvoro.VisualCore.Text.FormatKinds.IsValuedInline(span.Kind)).OrderBy(span => span.Start).ToList())
        {
            // Each valued inline kind has its own accepted list, so runs of different kinds may
            // overlap freely.
            if (!spansByKind.TryGetValue(span.Kind, out var accepted)) spansByKind[span.Kind] = accepted = [];
            if (accepted.Any(existing => existing.Start < span.Start + span.Length && span.Start < existing.Start + existing.Length))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} FormatSpan {span.Id.Value} ({span.Kind}) overlaps another {span.Kind} run at [{span.Start},{span.Start + span.Length}).");
            }
            accepted.Add(span);
        }
        // Unlike formats, every comment span is bounds-checked regardless of any kind.
        foreach (var commentDto in draft.Comments)
        {
            if (LiveSpanValidation.IsInvalid(commentDto.Start, commentDto.Length, draft.Text.Length))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} DraftComment {commentDto.Id} has an invalid span [{commentDto.Start},{commentDto.Start + commentDto.Length}) for text length {draft.Text.Length}.");
            }
            int birth = BirthSequenceLoad.Resolve(note.Draft, commentDto.BirthSequence);
            note.Draft.Comments.Add(new Elvoro.AppDomain.Workspace.Items.Scenes.Draft.DraftComment(
                new DraftCommentId(commentDto.Id), commentDto.Body, commentDto.Author, commentDto.CreatedAt,
                commentDto.Resolved, commentDto.Start, commentDto.Length, birth));
        }

        // Snapshots are restored as stored: their spans are not bounds-checked and their birth
        // sequences are taken directly rather than resolved.
        foreach (var snapshotDto in draft.Snapshots)
        {
            var formats = new List<FormatSpan>(snapshotDto.Formats.Count);
            foreach (var format in snapshotDto.Formats)
            {
                // A snapshot format with an unrecognised kind is dropped without error.
                if (!System.Enum.TryParse<Elvoro.VisualCore.Text.FormatKind>(format.Kind, out var kind)) continue;
                formats.Add(new FormatSpan(new FormatSpanId(format.Id), kind, format.Start, format.Length, format.IndentLevel, format.ColorHex, format.BirthSequence));
            }
            note.Draft.Snapshots.Add(new Elvoro.AppDomain.Workspace.Items.Scenes.Draft.DraftSnapshot(
                new DraftSnapshotId(snapshotDto.Id), snapshotDto.Name, snapshotDto.CreatedUtc,
                snapshotDto.Text,
                snapshotDto.Annotations.Select(TextDtoMap.FromSnapshotDto).ToList(),
                formats,
                snapshotDto.Comments.Select(TextDtoMap.FromSnapshotDto).ToList()));
        }

        // The note is registered under its id both as itself and as IBackgroundNoteExplore, so
        // lookups by either type return this same instance; Assemble relies on the first
        // registration.
        pool.Register(note.Id.Value, note);
        pool.RegisterAlso<IBackgroundNoteExplore>(note.Id.Value, note);

        return note;
    }

    /// <summary>
    /// Runs after Extract for this record; the pool lookup throws if the note was never registered.
    /// </summary>
    protected override void Assemble(BackgroundNoteDto dto, ObjectPool pool)
    {
        var note = pool.Get<BackgroundNote>(dto.Id);
        var draft = dto.Draft
            ?? throw new Elvoro.Persistence.SaveFeatures.PersistenceException($"BackgroundNote {dto.Id:D} is missing its canonical draft.", "assemble canonical BackgroundNote record");
        foreach (var annotationDto in draft.Annotations)
        {
            if (LiveSpanValidation.IsInvalid(annotationDto.Start, annotationDto.Length, draft.Text.Length))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} TextAnnotation {annotationDto.Id} has an invalid span [{annotationDto.Start},{annotationDto.Start + annotationDto.Length}) for text length {draft.Text.Length}.");
            }
            // Both targets set or both absent fails; exactly one must be present.
            if ((annotationDto.TagId is not null) == (annotationDto.NoteId is not null))
            {
                throw new SqliteStoreValidationException($"BackgroundNote {dto.Id} TextAnnotation {annotationDto.Id} must target exactly one of TagId/NoteId.");
            }
            // The chosen target must resolve in the pool before the annotation is attached.
            AnnotationTargetValidation.RequireResolves("BackgroundNote", dto.Id, annotationDto, pool);
            // An unparseable role aborts the load with the given message.
            var role = ThreadRoleLoad.Resolve(annotationDto.Role, $"BackgroundNote {dto.Id} TextAnnotation {annotationDto.Id} has unparseable ThreadRole '{annotationDto.Role}'.");

            int birth = BirthSequenceLoad.Resolve(note.Draft, annotationDto.BirthSequence);
            note.Draft.Annotations.Add(new TextAnnotation(
                new AnnotationId(annotationDto.Id),
                annotationDto.TagId is not null ? new TagId(annotationDto.TagId.Value) : null,
                annotationDto.TargetTagId is not null ? new TagId(annotationDto.TargetTagId.Value) : null,
                role,
                annotationDto.Start,
                annotationDto.Length,
                birthSequence: birth,
                noteId: annotationDto.NoteId is not null ? new BackgroundNoteId(annotationDto.NoteId.Value) : null,
                comment: annotationDto.Comment));
        }
        // Snapshot annotations were already built into the snapshots during Extract; here their
        // targets are only validated, nothing is added.
        foreach (var restoredSnapshot in draft.Snapshots)
        {
            foreach (var annotation in restoredSnapshot.Annotations)
            {
                AnnotationTargetValidation.RequireResolves("BackgroundNote", dto.Id, annotation, pool);
            }
        }
    }

    /// <summary>
    /// The write side enumerates every note the project graph exposes; each becomes one record via
    /// Serialize.
    /// </summary>
    protected override IEnumerable<BackgroundNote> CollectFrom(ProjectManager project) =>
        PersistableGraph.AllBackgroundNotes(project);
}
