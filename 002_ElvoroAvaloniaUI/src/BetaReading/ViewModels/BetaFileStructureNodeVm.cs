using System.Windows.Input;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

/// <summary>
/// Where this file's feedback answered, as a row in the tree the report's
/// "file structure" shows: the story's places in the story's own hierarchy, one
/// row each, with a response count beside every place any comment touched.
///
/// <see cref="ResponseCount"/> is the number of comments that answered this
/// file's feedback at this place.
/// </summary>
public sealed record BetaFileStructureNodeVm(
    string Title,
    string PositionText,
    bool IsFolder,
    bool IsMissing,
    int ResponseCount,
    IReadOnlyList<BetaFileStructureNodeVm> Children,
    ICommand? OpenCommand = null)
{
    public bool HasPositionText => PositionText.Length > 0;

    public bool HasOpenCommand => OpenCommand is not null;

    /// <summary>
    /// Everything answered under this row, this one included.
    /// </summary>
    public int ResponseCountInSubtree => ResponseCount + Children.Sum(child => child.ResponseCountInSubtree);

    public string CountText
    {
        get
        {
            int count = ResponseCountInSubtree;

            // Zero yields an empty string, so HasCountText hides the badge for places nothing
            // answered.
            return count == 0
                ? string.Empty
                : count == 1
                    ? "1 response"
                    : $"{count:N0} responses";
        }
    }

    public bool HasCountText => CountText.Length > 0;

    public string Tooltip
    {
        get
        {
            if (IsMissing)
            {
                // A missing row with children is the grouping row for missing places; only a leaf
                // speaks of one place and its recorded position.
                return Children.Count == 0
                    ? HasPositionText
                        ? $"{PositionText} as reviewed. This place is not in this story any more; its feedback was kept."
                        : "This place is not in this story any more. Its feedback was kept, and the file recorded no position for it."
                    : "Places this file answered about that the story no longer has. Their feedback was kept.";
            }

            return HasPositionText ? $"{Title} · {PositionText}" : Title;
        }
    }

    /// <summary>
    /// Where this file's feedback said a missing place was, when it said it.
    /// Only a missing place has one of these.
    /// </summary>
    public string AsReviewedText => IsMissing && HasPositionText
        ? $"{PositionText} as reviewed"
        : string.Empty;

    public bool HasAsReviewedText => AsReviewedText.Length > 0;

    public string OpenTooltip => IsMissing
        ? "Read this place as the readers read it"
        : "Open this scene's peek";
}
