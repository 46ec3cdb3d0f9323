/*
 * Classifies workspace items and delete scopes; only the item kind is public.
 */
namespace Elvoro.AvaloniaUI.Workspace;

public enum WorkspaceItemKind
{
    None,
    Timestamp,
    Lane,
    Focus,
    Scene
}

internal enum WorkspaceDeleteScope
{
    Nothing,
    Timestamps,
    Items,
    BlankSpace
}
