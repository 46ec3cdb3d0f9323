namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;

/// <summary>
/// The two editor panels that share the Analytics dock slot.
/// </summary>
public enum DockedEditorPanel
{
    /// <summary>The tag or note Reference Peek.</summary>
    TagPeek,

    /// <summary>The docked scene editor.</summary>
    SceneEditor,
}
