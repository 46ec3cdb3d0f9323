/*
 * Converts text-related domain objects (annotations, format spans, draft comments and draft
 * snapshots) into persistence DTOs, and rebuilds annotations and draft comments from snapshot
 * DTOs. When data is loaded, other helpers here check the stored values. Annotation references to
 * tags and background notes must exist in the object pool. Each stored birth sequence must be
 * valid, and the owning text's counter is raised past it. Live spans must fit inside their text,
 * and stored thread role names must parse exactly.
 */
using System;
using System.Linq;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Text.Annotations;
using Elvoro.AppDomain.Text.Formatting;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Workspace.Items.Scenes.Draft;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Scenes;
using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.Serializers.Text;

internal static class TextDtoMap
{
    /// <summary>
    /// Optional ids and the role stay null in the DTO when absent. The role is stored as its enum
    /// text rather than as a number.
    /// </summary>
    public static TextAnnotationDto ToDto(TextAnnotation annotation) => new()
    {
        Id = annotation.Id.Value,
        TagId = annotation.TagId?.Value,
        NoteId = annotation.NoteId?.Value,
        TargetTagId = annotation.TargetTagId?.Value,
        Role = annotation.Role?.ToString(),
        Start = annotation.Start,
        Length = annotation.Length,
        BirthSequence = annotation.BirthSequence,
        Comment = annotation.Comment
    };

    public static FormatSpanDto ToDto(FormatSpan format) => new()
    {
        Id = format.Id.Value,
        Kind = format.Kind.ToString(),
        Start = format.Start,
        Length = format.Length,
        IndentLevel = format.IndentLevel,
        ColorHex = format.ColorHex,
        BirthSequence = format.BirthSequence
    };

    public static DraftCommentDto ToDto(DraftComment comment) => new()
    {
        Id = comment.Id.Value,
        Body = comment.Body,
        Author = comment.Author,
        CreatedAt = comment.CreatedAt,
        Resolved = comment.Resolved,
        Start = comment.Start,
        Length = comment.Length,
        BirthSequence = comment.BirthSequence
    };

    /// <summary>
    /// The annotation, format and comment collections are each projected through the matching ToDto
    /// overload into new lists, so the DTO does not hold the snapshot's own collections.
    /// </summary>
    public static DraftSnapshotDto ToDto(DraftSnapshot snapshot) => new()
    {
        Id = snapshot.Id.Value,
        Name = snapshot.Name,
        CreatedUtc = snapshot.CreatedUtc,
        Text = snapshot.Text,
        Annotations = snapshot.Annotations.Select(ToDto).ToList(),
        Formats = snapshot.Formats.Select(ToDto).ToList(),
        Comments = snapshot.Comments.Select(ToDto).ToList()
    };

    /// <summary>
    /// Role parsing here is lenient: a null or unrecognised role string becomes a null role instead
    /// of an error, unlike ThreadRoleLoad.Resolve.
    /// </summary>
    public static TextAnnotation FromSnapshotDto(TextAnnotationDto dto)
    {
        ThreadRole? role = Enum.TryParse<ThreadRole>(dto.Role, out ThreadRole parsed)
            ? parsed
            : null;
        // The constructor takes the target tag and role before the span fields, and the note id
        // after the birth sequence, which differs from the DTO's field order.
        return new TextAnnotation(
            new AnnotationId(dto.Id),
            dto.TagId is { } tagId ? new TagId(tagId) : null,
            dto.TargetTagId is { } targetTagId ? new TagId(targetTagId) : null,
            role,
            dto.Start,
            dto.Length,
            dto.BirthSequence,
            dto.NoteId is { } noteId ? new BackgroundNoteId(noteId) : null,
            dto.Comment);
    }

    public static DraftComment FromSnapshotDto(DraftCommentDto dto) => new(
        new DraftCommentId(dto.Id),
        dto.Body,
        dto.Author,
        dto.CreatedAt,
        dto.Resolved,
        dto.Start,
        dto.Length,
        dto.BirthSequence);
}

internal static class AnnotationTargetValidation
{
    /// <summary>
    /// Each of the three optional references is checked on its own, and null ids are skipped. The
    /// first unresolved reference throws, checked in the order tag, target tag, then note.
    /// </summary>
    public static void RequireResolves(
        string ownerKind,
        Guid ownerId,
        TextAnnotationDto annotationDto,
        ObjectPool pool)
    {
        if (annotationDto.TagId is { } tagGuid
            && !pool.TryGet(tagGuid, out BaseTag _))
        {
            throw new SqliteStoreValidationException(
                $"{ownerKind} {ownerId} TextAnnotation {annotationDto.Id} references missing BaseTag {tagGuid}.");
        }

        if (annotationDto.TargetTagId is { } targetGuid
            && !pool.TryGet(targetGuid, out BaseTag _))
        {
            throw new SqliteStoreValidationException(
                $"{ownerKind} {ownerId} TextAnnotation {annotationDto.Id} references missing BaseTag {targetGuid}.");
        }

        if (annotationDto.NoteId is { } noteGuid
            && !pool.TryGet(noteGuid, out Elvoro.AppDomain.Library.Background.BackgroundNote _))
        {
            throw new SqliteStoreValidationException(
                $"{ownerKind} {ownerId} TextAnnotation {annotationDto.Id} references missing BackgroundNote {noteGuid}.");
        }
    }
}
internal static class BirthSequenceLoad
{
    public static int Resolve(IAnnotatedText target, int persisted)
        => Resolve(target.EnsureBirthSequenceAtLeast, persisted);

    /// <summary>
    /// Zero, negative and int.MaxValue are rejected. The int.MaxValue case matters because
    /// persisted + 1 would overflow. For example, a persisted value of 7 calls ensureAtLeast(8) and
    /// returns 7.
    /// </summary>
    public static int Resolve(Action<int> ensureAtLeast, int persisted)
    {
        if (persisted <= 0 || persisted == int.MaxValue)
        {
            throw new PersistenceException(
                "A text span has an invalid birth sequence.",
                "reconstruct canonical text spans",
                null);
        }

        ensureAtLeast(persisted + 1);
        return persisted;
    }
}

internal static class LiveSpanValidation
{
    /// <summary>
    /// Comparing length with textLength - start avoids overflowing start + length. With start 3 and
    /// textLength 8, a length of 5 is valid but 6 is invalid. Zero-length spans always count as
    /// invalid.
    /// </summary>
    public static bool IsInvalid(int start, int length, int textLength)
        => length <= 0 || start < 0 || length > textLength - start;
}

internal static class ThreadRoleLoad
{
    /// <summary>
    /// A null string means no role was stored. Any other value must parse strictly, or the
    /// caller-supplied message is thrown.
    /// </summary>
    public static ThreadRole? Resolve(string? persisted, string errorMessage)
    {
        if (persisted is null)
        {
            return null;
        }

        if (StrictEnum.TryParseStrict(persisted, out ThreadRole role))
        {
            return role;
        }

        throw new SqliteStoreValidationException(errorMessage);
    }
}
