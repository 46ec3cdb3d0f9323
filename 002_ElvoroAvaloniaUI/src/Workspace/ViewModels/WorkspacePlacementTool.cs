/*
 * Lists the workspace placement tools; None comes first, so it is the zero default.
 */
namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public enum WorkspacePlacementTool
{
    None,
    Scene,
    CharacterFocus,
    ChoiceFocus,
    BackgroundFocus,
    ConnectFocus
}
