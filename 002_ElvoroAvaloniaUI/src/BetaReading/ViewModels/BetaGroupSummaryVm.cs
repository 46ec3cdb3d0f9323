using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// The reader's collated report over the filtered feedback: the passages readers keep returning to, the
/// place ranking, places readers keep for themselves, the favorite-places breakout for this reader
/// group, and a control to count places the story has since cut.
/// </summary>
/// <remarks>
/// The cut-scene control lives here, beside the numbers it changes; flipping it hands the new value to the
/// owner, which re-counts the report.
/// </remarks>
public sealed partial class BetaGroupSummaryVm : ObservableObject
{
    /// <summary>
    /// Called on every flip of IncludeCutScenes; the owner re-counts and is expected to supply a
    /// fresh report, since the lists here are fixed at construction.
    /// </summary>
    private readonly Action<bool> _onIncludeCutScenesChanged;

    /// <summary>The most cited-line rows a reader sees before the list offers the rest behind a control.</summary>
    public const int CitedLineRowCap = 5;

    /// <summary>The most rows a reader sees per standings side (strongest or weakest).</summary>
    public const int StandingRowCap = 3;

    /// <summary>Builds the collated report over the already-resolved ranking rows.</summary>
    /// <param name="citedLines">Passages readers converged on, most-marked first. Empty when no two readers coincided.</param>
    /// <param name="placementNote">The coverage note beside the cited lines.</param>
    /// <param name="strongPlaces">The strongest rated places, empty when nothing rated yet.</param>
    /// <param name="weakPlaces">The weakest rated places, empty when nothing rated yet.</param>
    /// <param name="favoritePlaces">Places readers stamped as their own favorites, most readers first, empty when none stamped.</param>
    /// <param name="includeCutScenes">Whether the report counts places the story has since cut.</param>
    /// <param name="onIncludeCutScenesChanged">Handed the new value when the reader flips the cut-scene toggle, re-counting the ranking.</param>
    /// <param name="scopeText">A plain statement of the reader group this report covers.</param>
    public BetaGroupSummaryVm(
        IReadOnlyList<BetaConsensusHotspotVm> citedLines,
        string placementNote,
        IReadOnlyList<BetaSceneStandingRowVm> strongPlaces,
        IReadOnlyList<BetaSceneStandingRowVm> weakPlaces,
        IReadOnlyList<BetaFavoritePlaceVm> favoritePlaces,
        bool includeCutScenes,
        Action<bool> onIncludeCutScenesChanged,
        string scopeText)
    {
        ArgumentNullException.ThrowIfNull(citedLines);
        ArgumentNullException.ThrowIfNull(placementNote);
        ArgumentNullException.ThrowIfNull(strongPlaces);
        ArgumentNullException.ThrowIfNull(weakPlaces);
        ArgumentNullException.ThrowIfNull(favoritePlaces);
        ArgumentNullException.ThrowIfNull(onIncludeCutScenesChanged);
        ArgumentNullException.ThrowIfNull(scopeText);
        CitedLines = citedLines;
        PlacementNote = placementNote;
        StrongPlaces = strongPlaces;
        WeakPlaces = weakPlaces;
        FavoritePlaces = favoritePlaces;
        ScopeText = scopeText;
        _onIncludeCutScenesChanged = onIncludeCutScenesChanged;
        // This sets the backing field rather than the property, so the starting value neither
        // raises PropertyChanged nor calls the owner back into a re-count during construction.
        _includeCutScenes = includeCutScenes;
    }

    /// <summary>Passages readers converged on, each resolved to its scene's line. Empty when no two readers marked one.</summary>
    public IReadOnlyList<BetaConsensusHotspotVm> CitedLines { get; }

    /// <summary>The coverage note for the cited lines. Empty when there is nothing to say.</summary>
    public string PlacementNote { get; }

    /// <summary>True when there is a coverage note to show above the cited lines.</summary>
    public bool HasPlacementNote => PlacementNote.Length > 0;

    /// <summary>The strongest rated places, empty when nothing rated yet.</summary>
    public IReadOnlyList<BetaSceneStandingRowVm> StrongPlaces { get; }

    /// <summary>The weakest rated places, empty when nothing rated yet.</summary>
    public IReadOnlyList<BetaSceneStandingRowVm> WeakPlaces { get; }

    /// <summary>Places readers stamped as their own favorites; empty when none were stamped.</summary>
    public IReadOnlyList<BetaFavoritePlaceVm> FavoritePlaces { get; }

    /// <summary>True when at least one place is stamped as a favorite.</summary>
    public bool HasFavoritePlaces => FavoritePlaces.Count > 0;

    /// <summary>True when either standings side holds a row.</summary>
    public bool HasStandings => StrongPlaces.Count > 0 || WeakPlaces.Count > 0;

    /// <summary>True when at least one passage reached consensus.</summary>
    public bool HasCitedLines => CitedLines.Count > 0;

    /// <summary>A plain statement of the reader group this report covers, shown beside its heading.</summary>
    public string ScopeText { get; }

    /// <summary>The empty state for the cited-lines list.</summary>
    public string CitedLinesAbsentText =>
        "Nothing here yet: two readers have to mark the same passage before a line is cited.";

    /// <summary>The empty state for the place ranking.</summary>
    public string StandingsAbsentText =>
        "Nothing to rank yet: places are ranked once readers have scored or stamped them.";

    /// <summary>The tooltip on the cut-scene toggle in the report; states what switching it does, so the control reads unambiguously.</summary>
    public string IncludeCutScenesTooltip =>
        "Keep places the story no longer has in both readings. Their feedback is kept either way; turning this off narrows the ranking and the cited lines to places the story still has.";

    /// <summary>The cited lines a reader sees now, the first five until the list is opened in full.</summary>
    public IReadOnlyList<BetaConsensusHotspotVm> VisibleCitedLines =>
        !ShowAllCitedLines && CitedLines.Count > CitedLineRowCap
            ? CitedLines.Take(CitedLineRowCap).ToList()
            : CitedLines;

    /// <summary>True when more cited lines exist than fit under the cap: whether the control has anything to reveal.</summary>
    public bool HasMoreCitedLines => CitedLines.Count > CitedLineRowCap;

    /// <summary>The control label: how many lines it holds back, or that it closes the list again.</summary>
    public string CitedLinesMoreText => ShowAllCitedLines
        ? "Show fewer"
        : $"and {CitedLines.Count - CitedLineRowCap:N0} more";

    /// <summary>When on, the ranking and the cited lines count places the story has since cut.</summary>
    [ObservableProperty]
    private bool _includeCutScenes;

    /// <summary>When on, the cited list shows every line instead of the first capped few.</summary>
    [ObservableProperty]
    private bool _showAllCitedLines;

    /// <summary>
    /// Forwarded without any check of its own; the generated setter already skips equal values, so
    /// the owner hears only real changes.
    /// </summary>
    partial void OnIncludeCutScenesChanged(bool value) => _onIncludeCutScenesChanged(value);

    /// <summary>
    /// VisibleCitedLines and CitedLinesMoreText are computed from ShowAllCitedLines, so the
    /// generated notification for that flag alone would leave both bindings showing stale values.
    /// </summary>
    partial void OnShowAllCitedLinesChanged(bool value)
    {
        OnPropertyChanged(nameof(VisibleCitedLines));
        OnPropertyChanged(nameof(CitedLinesMoreText));
    }
}
/// <summary>
/// One place readers stamped as a favorite, with how many readers stamped it.
/// </summary>
public sealed record BetaFavoritePlaceVm(BetaTargetResultVm Target, int ReaderCount)
{
    /// <summary>The place itself, for its title, position, and jump.</summary>
    public BetaTargetResultVm Target { get; init; } = Target;

    /// <summary>How many of this group's readers stamped the place.</summary>
    public int ReaderCount { get; init; } = ReaderCount;

    /// <summary>The place's own name, straight from its target.</summary>
    public string Title => Target.Title;

    /// <summary>Where the place sits, straight from its target.</summary>
    public string PositionText => Target.PositionText;

    /// <summary>True when the place knows its scene, so a position line can be drawn.</summary>
    public bool HasPositionText => Target.HasPositionText;

    /// <summary>The count as the reader sees it: "1 reader" or "N readers".</summary>
    public string ReaderText => ReaderCount == 1 ? "1 reader" : $"{ReaderCount:N0} readers";

    /// <summary>Jumps to the place, straight from its target; null when the place cannot be opened again.</summary>
    public System.Windows.Input.ICommand? OpenCommand => Target.OpenCommand;

    /// <summary>True when there is a jump to bind, so the row can show it as clickable.</summary>
    public bool HasOpenCommand => OpenCommand is not null;

    /// <summary>True when the place is unavailable, straight from its target.</summary>
    public bool IsUnavailable => Target.IsUnavailable;
}
