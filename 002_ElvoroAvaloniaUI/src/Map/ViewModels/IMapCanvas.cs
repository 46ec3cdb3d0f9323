using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Map.ViewModels;


/// <summary>
/// The map viewmodel's view of its canvas: everything the viewmodel asks of
/// the drawing surface — placement, view verbs, tween playback, tracked-tag
/// following, and map image management. <see cref="MapCanvas"/> is its
/// implementation.
/// </summary>
internal interface IMapCanvas
{
    /// <summary>
    /// Arms locations-layer place mode: the next blank-field press drops a new
    /// location pin bearing <paramref name="locationTagId"/>, which the hosting
    /// component stages undoably and which becomes selected.
    /// </summary>
    void BeginPlace(TagId locationTagId);

    /// <summary>Keeps the current camera recallable without changing the canvas.</summary>
    void PushView();

    /// <summary>
    /// Frames the whole map image in the viewport.
    /// </summary>
    void FitToImage();

    /// <summary>
    /// Plays a camera tween from <paramref name="fromStep"/> to
    /// <paramref name="toStep"/> over <paramref name="durationMilliseconds"/>.
    /// </summary>
    void StartTween(
        int fromStep,
        int toStep,
        double durationMilliseconds);

    /// <summary>
    /// Keeps the viewport centered on <see cref="Shell.MapEditorViewModel.TrackedTag"/>
    /// about the current anchor.
    /// </summary>
    void FollowTrackedTag();

    /// <summary>Stops any running tween.</summary>
    void ClearTween();

    /// <summary>
    /// Pick variants open a file picker; Assets variants choose from project assets.
    /// </summary>
    Task PickAndAddMapImageAsync();

    Task AddMapImageFromAssetsAsync();

    /// <summary>
    /// Change variants replace the existing map image instead of adding one.
    /// </summary>
    Task PickAndChangeMapImageAsync();

    Task ChangeMapImageFromAssetsAsync();
}
