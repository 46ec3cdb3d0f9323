using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>One passage several readers marked: a cited line of the group report.</summary>
/// <param name="Target">The scene the passage sits in, as the target list already shapes it.</param>
/// <param name="ReaderCount">How many readers marked the passage.</param>
/// <param name="CoveredReaderCount">How many readers read the scene at all.</param>
/// <param name="Excerpt">The passage as the story has it now.</param>
/// <param name="CountText">The comments and reactions on the passage, in words.</param>
/// <param name="Caveat">Why some positions are a best effort, or empty when every mark was placed exactly.</param>
/// <param name="PeekCommand">Opens the passage's peek; null when it cannot be opened.</param>
/// <param name="Annotations">The readers' own marks on the passage.</param>
public sealed record BetaConsensusHotspotVm(
    BetaTargetResultVm Target,
    int ReaderCount,
    int CoveredReaderCount,
    string Excerpt,
    string CountText,
    string Caveat,
    ICommand? PeekCommand,
    IReadOnlyList<BetaAnnotationRowVm> Annotations)
{
    /// <summary>The scene's own name, straight from its target.</summary>
    public string Title => Target.Title;

    /// <summary>Where the scene sits, straight from its target.</summary>
    public string PositionText => Target.PositionText;

    /// <summary>Whether <see cref="PositionText"/> has anything to say.</summary>
    public bool HasPositionText => Target.HasPositionText;

    /// <summary>The agreement as the reader sees it: "2 of 5 readers", or "2 readers" when the coverage is unknown.</summary>
    public string ReaderText => CoveredReaderCount > 0
        ? $"{ReaderCount:N0} of {CoveredReaderCount:N0} readers"
        : ReaderCount == 1 ? "1 reader" : $"{ReaderCount:N0} readers";

    /// <summary>Whether there is a caveat to show under the passage.</summary>
    public bool HasCaveat => Caveat.Length > 0;

    /// <summary>Whether the passage's peek can be opened.</summary>
    public bool HasPeekCommand => PeekCommand is not null;

    /// <summary>True when the scene is unavailable, straight from its target.</summary>
    public bool IsUnavailable => Target.IsUnavailable;
}
