namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;

/// <summary>
/// The source of one scene annotation row in the details view.
/// </summary>
public enum SceneAnnotationKind
{
    /// <summary>The scene's working notes.</summary>
    WorkingNote,

    /// <summary>A comment anchored in the scene's draft.</summary>
    DraftComment,
}
