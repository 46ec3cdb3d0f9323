using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing;

/// <summary>
/// What the focus scene switch needs of its host to splice one scene out and in
/// without the pane flickering between. The host supplies the structure facts
/// (what precedes and follows the visible scene in the manuscript) the same way
/// it already computes them for the arrow gutters, and performs the switch after
/// staging a transition snapshot. Implemented by
/// <see cref="StoryWorkspaceViewModel"/>, which realizes it (<c>ISceneSwitchHost</c>
/// is the Library-native surface) against its manuscript positions and the
/// shared <see cref="Library.Views.SceneEditor.Draft.SceneSwitchService"/>; a
/// pane never sees the host, only the rendered result of SwitchToScene. The one
/// delegation: the pane surface's
/// <c>DraftPaneViewModel.Editor.AttemptSceneSwitch</c> membrane gate reads
/// <see cref="StoryScenePosition"/> from here.
/// </summary>
internal interface IFocusSceneSwitchHost
{
    /// <summary>The visible scene's slot in the manuscript, or null if unseated.</summary>
    Elvoro.AppDomain.Library.StoryPosition.SceneFolder? StoryScenePosition { get; }

    /// <summary>The chosen next scene's slot in the manuscript, or null if unseated.</summary>
    Elvoro.AppDomain.Library.StoryPosition.SceneFolder? OffScreenScenePosition { get; }

    /// <summary>The hovered slot in the manuscript, resolved the same way as the two above.</summary>
    Elvoro.AppDomain.Library.StoryPosition.SceneFolder? PotentialScenePosition { get; }

    /// <summary>
    /// Switches the focus pane to a (possibly different) scene by id, splices
    /// it in between its effective manuscript neighbors, and deactivates the
    /// previously focused scene. Returns the fresh pane for the new scene.
    /// </summary>
    DraftPaneViewModel SwitchToScene(Elvoro.Core.Ids.SceneId sceneId);
}
