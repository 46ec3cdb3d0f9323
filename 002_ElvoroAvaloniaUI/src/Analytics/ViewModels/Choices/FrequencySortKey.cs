namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// The count the Frequency list and the presence heatmap rank tags by.
/// </summary>
public enum FrequencySortKey
{
    /// <summary>Ranks by the number of scenes a tag appears in.</summary>
    SceneCount,

    /// <summary>Ranks by the number of beats a tag appears in.</summary>
    BeatCount,
}
