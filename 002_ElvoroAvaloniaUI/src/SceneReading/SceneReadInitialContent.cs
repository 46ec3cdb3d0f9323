/*
 * Which content a scene read view opens on first: the plan or the manuscript.
 */
namespace Elvoro.AvaloniaUI.SceneReading;

public enum SceneReadInitialContent
{
    Plan,
    Manuscript
}
