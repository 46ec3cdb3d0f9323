namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Where a <see cref="StoryWalkSession"/> stands: on an invalid graph, inside the walked path, at
/// a fork awaiting a choice, or at the ending.
/// </summary>
public enum StoryWalkStage
{
    Invalid,
    Focus,
    Fork,
    Ending
}
