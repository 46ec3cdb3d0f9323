/*
 * Builds a per-tag comparison of two presence grids. Each row holds how many beats a tag occupies
 * on each side: left tags come first in left order, then tags found only on the right.
 */
using System.Collections.Immutable;
using Elvoro.VisualCore.Analytics.Frequency;

namespace Elvoro.VisualCore.Analytics.Timelines;

public sealed record TimelineDiff(
    ImmutableArray<TagDiffRow> Rows,
    int LeftTotalScenes,
    int RightTotalScenes);

public static class TimelinePresenceDiffCalculator
{
    public static TimelineDiff Calculate(
        TagPresenceGrid left,
        TagPresenceGrid right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        // Counts the beats where each right tag is present, so counts [0,2,1] give 2; a repeated
        // tag id on the right makes ToDictionary throw.
        var rightPresent = right.Rows.ToDictionary(
            row => row.Tag.TagId,
            row => row.BeatCounts.Count(count => count > 0));

        var rows = ImmutableArray.CreateBuilder<TagDiffRow>();
        var seen = new HashSet<Guid>();

        foreach (var row in left.Rows)
        {
            // A tag missing from the right side gets 0 from GetValueOrDefault.
            rows.Add(new TagDiffRow(
                row.Tag.TagId,
                row.Tag.Name,
                row.BeatCounts.Count(count => count > 0),
                rightPresent.GetValueOrDefault(row.Tag.TagId)));
            seen.Add(row.Tag.TagId);
        }

        foreach (var row in right.Rows)
        {
            // Skips tags already emitted from the left, so each shared tag appears only once.
            if (!seen.Add(row.Tag.TagId))
                continue;

            rows.Add(new TagDiffRow(
                row.Tag.TagId,
                row.Tag.Name,
                0,
                row.BeatCounts.Count(count => count > 0)));
        }

        return new TimelineDiff(
            rows.ToImmutable(),
            left.Scenes.Length,
            right.Scenes.Length);
    }
}
