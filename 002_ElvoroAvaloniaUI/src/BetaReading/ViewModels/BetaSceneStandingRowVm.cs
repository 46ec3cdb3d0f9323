using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>The scene standing lists ahead of it and behind it in reading order.</summary>
/// <param name="Target">The scene, as the target list already shapes it.</param>
/// <param name="AverageText">The scene's share of all the author's scores, in words.</param>
/// <param name="ReactionText">The scene's own score, in words.</param>
/// <param name="StandingFill">The score as a bar's proportion, from zero to one.</param>
public sealed record BetaSceneStandingRowVm(
    BetaTargetResultVm Target,
    string AverageText,
    string ReactionText,
    double StandingFill)
{
    /// <summary>Where the scene sits in the story, such as "Chapter 2 · section 3".</summary>
    public string Title => Target.Title;

    /// <summary>The same place, or the empty string when that has nothing to say.</summary>
    public string PositionText => Target.PositionText;

    /// <summary>Whether <see cref="PositionText"/> has anything to say.</summary>
    public bool HasPositionText => Target.HasPositionText;

    /// <summary>Both numbers together, for the narrow layout that has no room for two.</summary>
    public string BlendText =>
        ReactionText.Length == 0 ? AverageText : $"{AverageText} · {ReactionText}";

    /// <summary>Takes the author to this scene.</summary>
    public ICommand? OpenCommand => Target.OpenCommand;

    /// <summary>Whether the scene can be opened.</summary>
    public bool HasOpenCommand => OpenCommand is not null;

    /// <summary>Whether the scene is behind a gate the author has closed.</summary>
    public bool IsUnavailable => Target.IsUnavailable;

    /// <summary>The scene's full path and both numbers; an unavailable scene leads with its own tooltip instead.</summary>
    public string Tooltip => IsUnavailable
        ? $"{Target.Tooltip} · {BlendText}"
        : $"{BetaTargetLabel.Full(Target.Descriptor)} · {BlendText}";
}
