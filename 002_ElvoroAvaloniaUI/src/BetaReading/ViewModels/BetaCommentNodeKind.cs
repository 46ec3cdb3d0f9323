namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// What a node of the comments tree stands for: the story root, a folder, a scene, the whole story, or a
/// place the reviewed package recorded that is no longer in the story (a folder or a scene).
/// </summary>
public enum BetaCommentNodeKind
{
    Root,
    Folder,
    Scene,
    WholeStory,
    OrphanFolder,
    OrphanScene,
}
