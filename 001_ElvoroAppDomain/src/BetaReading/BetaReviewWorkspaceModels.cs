namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// Persists one answer to an author question during a live beta challenge.
/// </summary>
/// <param name="QuestionId">The stable question identifier.</param>
/// <param name="TimelineId">The timeline this answer belongs to.</param>
/// <param name="TargetLevelKey">The target level associated with the question.</param>
/// <param name="TargetId">The target scene or object identifier for the question.</param>
/// <param name="Text">The tester's answer text.</param>
public sealed record BetaReviewSessionQuestionAnswer(
    Guid QuestionId,
    Guid TimelineId,
    string TargetLevelKey,
    Guid TargetId,
    string Text);

/// <summary>
/// Persists one scene-anchored comment created inside the live preview.
/// </summary>
/// <param name="AnnotationId">The unique identifier for the annotation.</param>
/// <param name="SceneId">The scene that owns the anchored text.</param>
/// <param name="Start">The zero-based start index within the scene text.</param>
/// <param name="Length">The anchored text length.</param>
/// <param name="Excerpt">The source excerpt anchored to the comment.</param>
/// <param name="Comment">The tester's comment text.</param>
/// <param name="Reaction">The optional tester reaction associated with the comment.</param>
public sealed record BetaReviewSessionAnnotation(
    Guid AnnotationId,
    Guid SceneId,
    int Start,
    int Length,
    string Excerpt,
    string Comment,
    BetaFeedbackReaction Reaction);

/// <summary>
/// Persists the last resolved explorer position for a live review challenge.
/// </summary>
/// <param name="TimelineId">The last selected timeline.</param>
/// <param name="TargetLevelKey">The last selected outline level.</param>
/// <param name="SceneId">The last selected scene.</param>
public sealed record BetaReviewSessionProgress(
    Guid TimelineId,
    string TargetLevelKey,
    Guid SceneId);

/// <summary>
/// Stores the user's resolved preview display settings for one live beta challenge.
/// </summary>
/// <param name="FontFamily">The resolved serif or sans font family name.</param>
/// <param name="FontSize">The resolved prose font size.</param>
/// <param name="LineHeight">The resolved line-height multiplier.</param>
/// <param name="PageWidth">The resolved page width in pixels.</param>
/// <param name="ThemeKey">The selected page-theme key.</param>
/// <param name="AmbientEffectKey">The selected ambient-effect key.</param>
/// <param name="FocusMode">Whether focus mode is enabled.</param>
public sealed record BetaReviewDisplayPreferences(
    string FontFamily,
    double FontSize,
    double LineHeight,
    double PageWidth,
    string ThemeKey,
    string AmbientEffectKey,
    bool FocusMode)
{
    /// <summary>
    /// Gets an empty preferences instance with no values set.
    /// </summary>
    public static BetaReviewDisplayPreferences Default { get; } = new(
        string.Empty,
        0,
        0,
        0,
        string.Empty,
        string.Empty,
        false);
}
