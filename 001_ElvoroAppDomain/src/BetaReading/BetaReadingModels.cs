
namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// ONE reader's in-progress review of ONE compiled artifact — the reviewer-side draft the .tase
/// session file is. It carries the artifact id and the reader's identity, the feedback, and the
/// reader's own view setup, plus the work's addressing (BookId) and the display preferences.
/// <see cref="BetaReviewSession.ActiveTargetLevelKey"/> is the level the session's annotations
/// are relative to. <see cref="BetaReviewSession.ActiveTimelineId"/> is the open time table.
/// </summary>
/// <param name="ArtifactId">The exact compiled variant this review pins to.</param>
/// <param name="BookId">The book the artifact was compiled from.</param>
/// <param name="ReaderName">Whose review this is.</param>
/// <param name="ActiveTimelineId">The reader's open time table — null when it hasn't been
/// remembered yet.</param>
/// <param name="ActiveTargetLevelKey">The level key the session's marks are relative to.</param>
/// <param name="Responses">The reader's line-attached feedback, as the viewer recorded it.
/// </param>
/// <param name="QuestionAnswers">The reader's answers to the artifact's ratable questions.
/// </param>
/// <param name="Annotations">The range overlays — what sets a range apart from one line's note.
/// </param>
/// <param name="Progress">Track progress per level.</param>
/// <param name="DisplayPreferences">The viewer colors — the reviewer's settings.</param>
public sealed record BetaReviewSession(
    Guid ArtifactId,
    Guid BookId,
    string ReaderName,
    Guid? ActiveTimelineId,
    string ActiveTargetLevelKey,
    IReadOnlyList<BetaReviewSessionResponse> Responses,
    IReadOnlyList<BetaReviewSessionQuestionAnswer> QuestionAnswers,
    IReadOnlyList<BetaReviewSessionAnnotation> Annotations,
    IReadOnlyList<BetaReviewSessionProgress> Progress,
    BetaReviewDisplayPreferences DisplayPreferences);

/// <summary>
/// One rateable metric's figure — its average and how many scores it was drawn from. The scene
/// feedback panel's model.
/// </summary>
public sealed record SceneFeedbackMetricReading(
    Guid MetricKeyId,
    string Name,
    double Average,
    int ScoreCount);

/// <summary>
/// One reader's note on a passage — the scene feedback panel's model. Disposition is that
/// reader's own routing for the note.
/// </summary>
public sealed record SceneFeedbackComment(
    string ReaderName,
    string RoundName,
    string Text,
    BetaFeedbackDisposition Disposition,
    BetaFeedbackDispositionKey DispositionKey);
