/*
 * Holds one scene's id, title and summary as an unchanging detail row; the constructor also builds
 * the row's navigate command once from the given callback and this scene's id.
 */
using System;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Tension;

/// <summary>
/// The master detail row for a scene.
/// </summary>
public sealed class SceneDetailVm : NavigableRowVm
{
   public SceneDetailVm(SceneId sceneId, string title, string summary, Action<SceneId> navigateToScene)
   {
      SceneId = sceneId;
      Title = title;
      Summary = summary;
      NavigateCommand = BuildNavigate(navigateToScene, sceneId);
   }

   public SceneId SceneId { get; }
   public string Title { get; }
   public string Summary { get; }

}
