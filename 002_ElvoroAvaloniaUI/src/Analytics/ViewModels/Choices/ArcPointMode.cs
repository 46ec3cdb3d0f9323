namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// What one plotted point of a fortune or relationship arc stands for.
/// </summary>
public enum ArcPointMode
{
    /// <summary>One point per beat event.</summary>
    BeatEvents,

    /// <summary>One point per scene.</summary>
    Scenes,
}
