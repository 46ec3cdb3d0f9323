/*
 * Read-only id and display name of a note attached to a scene.
 */
namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneAttachedNoteReadPresentation
{
    Guid NoteId { get; }
    string Name { get; }
}
