using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.VisualCore.Text;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// One scene of the review route: its title, where it sits in the story, and its manuscript text with the
/// formatting runs over it. The title bar's scene switcher lists the route's scenes by their titles.
/// </summary>
public sealed record BetaReviewUnitVm(
    Guid SceneId,
    string Title,
    string StoryPath,
    string Manuscript,
    IReadOnlyList<FormatRun> Runs) : IPickerEntity
{
    public string Name => Title;

    public string TypeName => "Scenes";

    public string Display => Title;
}
