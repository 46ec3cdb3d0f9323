namespace Elvoro.Viewer.Contracts;

/// <summary>
/// Title and summary of one scene; the scene ids listed here are the ones every other section of
/// the book may refer to.
/// </summary>
public sealed record ViewerSceneDetail(Guid SceneId, string Title, string Summary);
