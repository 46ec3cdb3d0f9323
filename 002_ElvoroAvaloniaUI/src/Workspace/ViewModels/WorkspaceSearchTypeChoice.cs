/*
 * Names one search filter choice: an optional target kind and its icon.
 */
namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public sealed record WorkspaceSearchTypeChoice(
    WorkspaceSearchTargetKind? Kind,
    string DisplayName,
    string Icon);
