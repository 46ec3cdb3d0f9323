
namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>Left/right scene counts for one tag on the active branch.</summary>
/// <param name="TagId">Stable tag identity.</param>
/// <param name="TagName">Current or retired tag name.</param>
/// <param name="LeftSceneCount">Scenes carrying this tag on the side-A timeline.</param>
/// <param name="RightSceneCount">Scenes carrying this tag on the side-B timeline.</param>
public readonly record struct TagDiffRow(
    Guid TagId,
    string TagName,
    int LeftSceneCount,
    int RightSceneCount);
