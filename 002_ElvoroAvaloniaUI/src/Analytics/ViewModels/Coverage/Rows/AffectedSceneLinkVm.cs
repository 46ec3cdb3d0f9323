using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;

public sealed class AffectedSceneLinkVm : ObservableObject
{
    private string _sceneTitle;

    public AffectedSceneLinkVm(AffectedSceneRef scene, System.Action<SceneId>? navigateToScene)
    {
        // Wrapped once so the navigate command and the bound property hand out the same SceneId
        // value.
        SceneId = new SceneId(scene.SceneId);
        // Normalised at construction as well as on refresh, so a blank or whitespace title shows
        // "Untitled scene" either way.
        _sceneTitle = NormalizeTitle(scene.SceneTitle);
        // No delegate means a plain label; CanNavigate stays false for the link's lifetime.
        NavigateCommand = navigateToScene is null
            ? null
            : new RelayCommand(() => navigateToScene(SceneId));
    }

    public SceneId SceneId { get; }

    /// <summary>
    /// The scene's title as shown, snapshotted at construction. <see cref="RefreshTitle"/> is the
    /// rebind path after a rename; raising the property change lets bound text pick up the new title.
    /// </summary>
    public string SceneTitle
    {
        get => _sceneTitle;
        // SetProperty raises a change only when the value differs, so refreshing with the same
        // title stays quiet.
        private set => SetProperty(ref _sceneTitle, value);
    }

    public RelayCommand? NavigateCommand { get; }
    public bool CanNavigate => NavigateCommand is not null;

    /// <summary>Re-runs <see cref="NormalizeTitle"/> against a fresh raw title.</summary>
    public void RefreshTitle(string sceneTitle) => SceneTitle = NormalizeTitle(sceneTitle);

    private static string NormalizeTitle(string sceneTitle)
        => string.IsNullOrWhiteSpace(sceneTitle) ? "Untitled scene" : sceneTitle;
}
