namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// A reader mark (annotation or question) ViewModel converted for the peek markup
/// overlay — the pane's neutral wire into the shared
/// <c>ReaderMarksOverlay</c>.
/// </summary>
public sealed record BetaPeekMark(
    System.Guid AnnotationId,
    System.Guid ArtifactId,
    string ReaderName,
    string Excerpt,
    string Comment,
    int SnapshotStart,
    int SnapshotLength,
    bool IsReactionOnly);
