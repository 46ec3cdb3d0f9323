namespace Elvoro.AppDomain.BetaReading;

/// <summary>One reader's span comment, for display back to the author. This is a view, not a workspace
/// participant: immutable, no ISubscriber status, no instance version, rebuildable from scratch on every render.</summary>
public sealed record BetaFeedbackReaderAnnotation(
    System.Guid  AnnotationId,
    System.Guid  ArtifactId,
    System.Guid  SceneId,
    string       ReaderName,
    int          Start,
    int          Length,
    string       Excerpt,
    string       Comment,
    BetaFeedbackReaction Reaction)
{
    /// <summary>True when the reader's comment is not empty or whitespace.</summary>
    public bool HasComment => !string.IsNullOrWhiteSpace(Comment);
}
