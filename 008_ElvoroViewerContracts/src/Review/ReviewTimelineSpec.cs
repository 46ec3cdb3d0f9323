/*
 * Defines positional records for a review setup: timelines and targets listing scene ids, levels
 * grouping targets by key, ranged metrics, and questions scoped by kind, level key and target.
 */
using System;

namespace Elvoro.Viewer.Contracts.Review;

/// <summary>
/// Record equality compares SceneIds by array reference, not by contents.
/// </summary>
public sealed record ViewerReviewTimelineSpec(
    Guid TimelineId,
    String Name,
    Guid[] SceneIds
);

public sealed record ViewerReviewTargetLevelSpec(
    String Key,
    String Name,
    ViewerReviewTargetSpec[] Targets
);

public sealed record ViewerReviewTargetSpec(
    Guid TargetId,
    ViewerReviewTargetKind Kind,
    String Title,
    String StoryPath,
    Guid[] SceneIds
);

public sealed record ViewerReviewMetricSpec(
    Guid MetricKeyId,
    String Name,
    double Minimum,
    double Maximum,
    bool Required
);

public sealed record ViewerReviewQuestionSpec(
    Guid QuestionId,
    String Prompt,
    ViewerReviewAnswerKind AnswerKind,
    ViewerReviewQuestionScopeKind ScopeKind,
    String ScopeLevelKey,
    Guid ScopeTargetId
);
