/*
 * Builds the flyout text for one timeline stop of an orphan comment, from the target row's title
 * and optional story path plus each reader group chip's text.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>Immutable snapshot of one orphan comment's timeline stop, pre-flattened for the flyout.</summary>
public sealed record BetaCompareOrphanPlaceVm(BetaCompareOrphanRowVm Target, IReadOnlyList<BetaCompareOrphanGroupChipVm> Groups, string DisambiguationText = "")
{
    /// <summary>
    /// Any non-empty string, even whitespace, counts as having disambiguation text.
    /// </summary>
    public bool HasDisambiguationText => DisambiguationText.Length > 0;

    public string PlaceText => Target.HasStoryPath ? Target.Title + " · " + Target.StoryPath : Target.Title;

    /// <summary>
    /// With an empty Groups list the tooltip is the place text followed by " · ".
    /// </summary>
    public string Tooltip => PlaceText + " · " + string.Join(" · ", Groups.Select(chip => chip.Text));
}
