namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene.Feedback;

/// <summary>
/// One span of a single reader's mark over a scene's prose. <c>Start</c> and <c>Length</c>
/// locate it, <c>IsApproximate</c> means the anchor could not be placed exactly, and
/// <c>IsReactionOnly</c> marks a mark that carries only a reaction.
/// </summary>
public readonly record struct SceneReaderMarkSpan(
    System.Guid AnnotationId,
    int Start,
    int Length,
    bool IsApproximate,
    bool IsReactionOnly);
