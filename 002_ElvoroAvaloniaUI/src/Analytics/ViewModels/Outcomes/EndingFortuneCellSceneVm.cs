/*
 * Holds a scene row's display title and a navigate command built from the caller's scene id and
 * editor callback.
 */
using System;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Outcomes;

public sealed class EndingFortuneCellSceneVm : NavigableRowVm
{
    public EndingFortuneCellSceneVm(SceneId sceneId, string title, Action<SceneId> openSceneEditor)
    {
        Title = title;
        // The scene id is kept only inside this command, not stored separately.
        NavigateCommand = BuildNavigate(openSceneEditor, sceneId);
    }

    public string Title { get; }
}
