/*
 * Which kind of owner a quick-open entry has: none, a scene, a background note or a tag.
 */
namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

public enum QuickOpenOwnerKind
{
    None,
    Scene,
    BackgroundNote,
    Tag
}
