using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Draft;

/// <summary>
/// The scene set a focus-scene host can switch its pane to, its ordering the shared
/// quick-switch affordance's choice source, and the live scene a switch navigates to.
/// Programming to this interface (plus the one writer factory) keeps the seam a
/// property test can drive. Every host implements it: a scene opened without a
/// manuscript navigates among its own scene and its processes, each also resolving
/// to its own book.
/// </summary>
internal interface ISceneSwitchService
{
    /// <summary>
    /// Every scene that currently exists, in library order — the one manuscript
    /// walk both the quick-switch choices and the spatial dismissal nearest-
    /// neighbor selection read, realized exactly once. Empty when the
    /// surface has nothing to switch among.
    /// </summary>
    IReadOnlyList<FocusSceneChoice> ScenesInLibraryOrder();

    /// <summary>
    /// Activates the pane on the scene identified by <paramref name="sceneId"/>,
    /// splices the scene into the adapter's writing stream, and retires the
    /// previous pane. Returns the new pane so the adapter can republish it to
    /// the host. Implementors push a presentation snapshot before switching so
    /// the resulting re-render reads as one continuous transition.
    /// </summary>
    DraftPaneViewModel SwitchTo(SceneId sceneId);

    /// <summary>
    /// Selects the store instance the command factories execute against,
    /// before stored identities resolve. Library-rooted instances
    /// share one Library.
    /// </summary>
    void SetActiveHost(IFocusSceneSwitchHost host);
}
