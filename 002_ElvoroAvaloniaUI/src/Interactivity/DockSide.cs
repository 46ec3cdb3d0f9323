namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;

/// <summary>
/// The main-window edge a docked editor panel sits on. Stored in settings by name
/// (<c>TagPeekDockSide</c>, <c>SceneEditorDockSide</c>).
/// </summary>
public enum DockSide
{
    Left,
    Right
}
