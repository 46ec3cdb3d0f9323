namespace Elvoro.AppDomain.BetaReading;

/// <summary>One reader's answer to one metric question, for display back to the author. This is a view, not a
/// workspace participant: immutable, no ISubscriber status, no instance version, rebuildable from scratch on every
/// render.</summary>
public sealed record BetaFeedbackQuestionAnswer(
    System.Guid  QuestionId,
    string       Prompt,
    string       ReaderName,
    System.Guid  TargetId,
    string       FeedbackLevelKey,
    System.Guid  StoryRouteId,
    string       Text);
