/*
 * Tags of one type, grouped under that type's name for display.
 */
namespace Elvoro.AvaloniaUI.SceneReading;

public interface ISceneTagGroupReadPresentation
{
    string TypeName { get; }
    IEnumerable<ISceneTagReadPresentation> Tags { get; }
}
