using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Workspace;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvoro.Viewer.Contracts.Review;

/// <summary>Identifies the lightweight review mode backing a Viewer window.</summary>
public enum ViewerReviewMode : byte
{
    None,
    Dashboard
}

/// <summary>Identifies the object named by read-only review evidence.</summary>
public enum ViewerReviewTargetKind : byte
{
    Scene,
    WholeStory,
    Timeline,
    Episode,
    Act
}

/// <summary>Identifies the persisted kind of answer enforced by a review question.</summary>
public enum ViewerReviewAnswerKind : byte
{
    YesNo,
    Scale,
    Score,
    Text
}

/// <summary>Identifies the kind of object named by one review question or judgement.</summary>
public enum ViewerReviewQuestionScopeKind : byte
{
    WholeStory,
    Level,
    Target
}

/// <summary>One current target-level review question held by the opened project version.</summary>
public sealed record ViewerReviewQuestionSpec(
    Guid QuestionId,
    string Prompt,
    ViewerReviewAnswerKind AnswerKind,
    ViewerReviewQuestionScopeKind ScopeKind,
    string ScopeLevelKey,
    Guid ScopeTargetId);

/// <summary>One existing metric key and its explicit rational score limits.</summary>
public sealed record ViewerReviewMetricSpec(
    Guid MetricKeyId,
    string Name,
    string Unit,
    bool LowerIsBetter,
    double Minimum,
    double Maximum,
    string DefaultColour);

/// <summary>One scene-backed story, Episode, Act, or Scene in a review level.</summary>
public sealed record ViewerReviewTargetSpec(
    Guid TargetId,
    ViewerReviewTargetKind Kind,
    string Title,
    Guid ParentTargetId,
    string[] StoryPath,
    Guid[] SceneIds,
    string PlainTextSummary);

/// <summary>One denormalised name and frozen ordered scene sequence for a stable review timeline.</summary>
public sealed record ViewerReviewTimelineSpec(
    Guid TimelineId,
    string Name,
    Guid CircuitDesignId,
    Guid[] SceneIds);

/// <summary>One ordered target level available in the snapshot review dashboard.</summary>
public sealed record ViewerReviewTargetLevelSpec(
    string Key,
    string Name,
    string SingularLabel,
    string PluralLabel,
    ViewerReviewTargetKind TargetKind,
    ViewerReviewTargetSpec[] Targets);

/// <summary>The publication-attached review evidence required by the dashboard.</summary>
public sealed record ViewerReviewSpec(
    Guid ProjectId,
    Guid SelectionId,
    Guid SceneDesignId,
    Guid MainTimelineId,
    ViewerReviewTimelineSpec[] Timelines,
    ViewerReviewTargetLevelSpec[] TargetLevels,
    ViewerReviewMetricSpec[] Metrics,
    ViewerReviewQuestionSpec[] Questions);

/// <summary>A decoded, integrity-complete persisted review judgement.</summary>
public sealed record ViewerReviewJudgement(
    Guid JudgementId,
    Guid QuestionId,
    Guid SceneDesignId,
    Guid TimelineId,
    DateTimeOffset ReviewedAtUtc,
    byte[] Answer,
    uint CreatedDeviceId,
    uint LastUpdatedDeviceId);

/// <summary>A decoded, integrity-complete persisted metric measurement.</summary>
public sealed record ViewerReviewMetricMeasurement(
    Guid MeasurementId,
    Guid MetricKeyId,
    Guid SceneDesignId,
    Guid TimelineId,
    DateTimeOffset MeasuredAtUtc,
    decimal Value,
    uint CreatedDeviceId,
    uint LastUpdatedDeviceId);
