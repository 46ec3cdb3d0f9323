using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.SceneEdit;

/// <summary>
/// The docked scene editor as the chart panes see it: whether it is open, opening or closing it,
/// and the tag peek beside it. <see cref="Changed"/> fires whenever the open scene changes.
/// </summary>
public interface ISceneEditSession
{
    /// <summary>True while a scene is open in the docked editor.</summary>
    bool IsOpen { get; }

    /// <summary>Raised after the docked editor opened, switched or closed.</summary>
    event Action? Changed;

    /// <summary>Opens or switches the docked editor to a scene.</summary>
    void Open(SceneId sceneId);

    /// <summary>Closes the docked editor.</summary>
    void Dismiss();

    /// <summary>Opens the tag peek on a tag.</summary>
    void OpenTagPeek(TagId tagId);
}
