/*
 * Persisted form of a scene's content and its draft. SceneDataDto holds metadata, id lists that
 * point to beats, markers, notes and potential scenes, and inline metrics and consequences; it
 * also owns exactly one SceneDraftDto. The draft carries the current text with its annotations,
 * format spans and comments, plus named snapshots that repeat that same text, annotation, format
 * and comment set. Comments and the text records they sit beside carry a BirthSequence that every
 * initializer must set.
 */
namespace Elvoro.Persistence.Dtos.Scenes;

using System;
using System.Collections.Generic;

using Elvoro.Persistence.Dtos.Text;
using Elvoro.Persistence.Dtos.Workspace;
using Elvoro.Persistence.Interfaces;

public sealed class SceneDataDto : IDto
{
    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public List<Guid> BeatIds { get; init; } = new List<Guid>();
    public List<Guid> PotentialSceneIds { get; init; } = new List<Guid>();
    public List<MetricValueDto> Metrics { get; init; } = new List<MetricValueDto>();
    public List<ConsequenceDataDto> Consequences { get; init; } = new List<ConsequenceDataDto>();
    public List<Guid> MarkerIds { get; init; } = new List<Guid>();
    public List<Guid> AttachedNoteIds { get; init; } = new List<Guid>();
    public bool OnScreen { get; init; }
    /// <summary>
    /// Stored as a raw int rather than an enum, so any integer round-trips without a check.
    /// </summary>
    public int Status { get; init; }
    public bool DraftStatusNudgeDismissed { get; init; }
    /// <summary>
    /// Not nullable, so an unset point-of-view character is Guid.Empty.
    /// </summary>
    public Guid PovCharacterId { get; init; }
    /// <summary>
    /// Marked required, so every object initializer must supply a draft and the compiler rejects
    /// one that omits it.
    /// </summary>
    public required SceneDraftDto Draft { get; init; }
}

public sealed class DraftSnapshotDto
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public DateTime CreatedUtc { get; init; }
    public string Text { get; init; } = string.Empty;
    public List<TextAnnotationDto> Annotations { get; init; } = new List<TextAnnotationDto>();
    public List<FormatSpanDto> Formats { get; init; } = new List<FormatSpanDto>();
    public List<DraftCommentDto> Comments { get; init; } = new List<DraftCommentDto>();
}

public sealed class DraftCommentDto
{
    public Guid Id { get; init; }
    public string Author { get; init; } = string.Empty;
    public DateTime CreatedAt { get; init; }
    public string Body { get; init; } = string.Empty;
    public bool Resolved { get; init; }
    public int Start { get; init; }
    public int Length { get; init; }
    /// <summary>
    /// Required, so a comment cannot quietly default its sequence to zero.
    /// </summary>
    public required int BirthSequence { get; init; }
}

public sealed class SceneDraftDto
{
    public string Text { get; init; } = string.Empty;
    public List<TextAnnotationDto> Annotations { get; init; } = new List<TextAnnotationDto>();
    public List<FormatSpanDto> Formats { get; init; } = new List<FormatSpanDto>();
    public List<DraftCommentDto> Comments { get; init; } = new List<DraftCommentDto>();
    public List<DraftSnapshotDto> Snapshots { get; init; } = new List<DraftSnapshotDto>();

    /// <summary>
    /// Two separate id lists; nothing here stops one beat id from appearing in both.
    /// </summary>
    public List<Guid> CheckedBeatIds { get; init; } = new List<Guid>();
    public List<Guid> DismissedBeatIds { get; init; } = new List<Guid>();
}

public sealed class TagShiftDto
{
    public Guid Id { get; init; }
    public Guid TagId { get; init; }
    public Guid? TargetTagId { get; init; }
    public int Valence { get; init; }
    /// <summary>
    /// Magnitude is required while Valence is not, so an omitted valence defaults to zero.
    /// </summary>
    public required int Magnitude { get; init; }
    public string? Role { get; init; }
}
