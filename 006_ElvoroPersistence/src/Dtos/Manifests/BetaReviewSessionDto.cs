/*
 * Serializable shape of one beta reader's review session for a book. It holds the reader's
 * responses, question answers, text annotations, progress records and display preferences, each as
 * a list of flat records keyed by Guids. Every list and string starts non-null, so a session built
 * without them reads as empty rather than null.
 */
namespace Elvoro.Persistence.Dtos.Manifests;

using System;
using System.Collections.Generic;

using Elvoro.AppDomain.BetaReading;

public sealed class BetaReviewSessionDto
{
    public Guid ArtifactId { get; init; }
    public Guid BookId { get; init; }
    public string ReaderName { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, unlike ActiveTargetLevelKey below, which falls back to an empty string when unset.
    /// </summary>
    public Guid? ActiveTimelineId { get; init; }
    public string ActiveTargetLevelKey { get; init; } = string.Empty;
    public List<BetaReviewSessionResponseDto> Responses { get; init; } = new List<BetaReviewSessionResponseDto>();
    public List<BetaReviewSessionQuestionAnswerDto> QuestionAnswers { get; init; } = new List<BetaReviewSessionQuestionAnswerDto>();
    public List<BetaReviewSessionAnnotationDto> Annotations { get; init; } = new List<BetaReviewSessionAnnotationDto>();
    public List<BetaReviewSessionProgressDto> Progress { get; init; } = new List<BetaReviewSessionProgressDto>();
    public BetaReviewDisplayPreferencesDto DisplayPreferences { get; init; } = new BetaReviewDisplayPreferencesDto();
}

/// <summary>
/// One response ties a comment and its metric scores to a timeline, a target and a level key; the
/// key is a plain string that nothing here checks.
/// </summary>
public sealed class BetaReviewSessionResponseDto
{
    public Guid TimelineId { get; init; }
    public Guid TargetId { get; init; }
    public string TargetLevelKey { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
    public List<MetricScoreDto> MetricScores { get; init; } = new List<MetricScoreDto>();
    public string? CommentCategory { get; init; }
    /// <summary>
    /// Whole seconds held as an int, with no lower bound enforced.
    /// </summary>
    public int ReadingTimeSeconds { get; init; }
}

public sealed class BetaReviewSessionQuestionAnswerDto
{
    public Guid QuestionId { get; init; }
    public Guid TimelineId { get; init; }
    public Guid TargetId { get; init; }
    public string TargetLevelKey { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
}

public sealed class BetaReviewSessionAnnotationDto
{
    public Guid AnnotationId { get; init; }
    public Guid SceneId { get; init; }
    /// <summary>
    /// Start and Length mark a span in the scene named by SceneId; nothing here checks them against
    /// that scene's text.
    /// </summary>
    public int Start { get; init; }
    public int Length { get; init; }
    public string Excerpt { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
    public string? Category { get; init; }
    /// <summary>
    /// Non-nullable domain enum, so an annotation built without a reaction takes the enum's zero
    /// value.
    /// </summary>
    public BetaFeedbackReaction Reaction { get; init; }
}
