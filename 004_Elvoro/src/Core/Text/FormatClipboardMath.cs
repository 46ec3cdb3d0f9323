using Elvoro.VisualCore.Text;

namespace Elvoro.Core.Text;

/// <summary>
/// Pure editor-formatting clipboard data math: clip a copied selection's runs to the selected
/// span and rebase them to the span start (the clipboard's own offsets), and shift clipboard
/// runs by a paste offset. Clipping uses <see cref="FormatRunRangeMath.ClipAndRebase"/>; the
/// pipeline's active-range resolution, copy-empty-selection choices, and object-local vs
/// block-offset decisions stay host-side.
/// </summary>
public static class FormatClipboardMath
{
    /// <summary>The runs that fall inside the half-open span <paramref name="start"/>..<paramref name="end"/>, clipped and rebased to the span start.</summary>
    public static IReadOnlyList<FormatRun> ClipRuns(IReadOnlyList<FormatRun> runs, int start, int end)
    {
        return FormatRunRangeMath.ClipAndRebase(runs, start, end);
    }

    /// <summary>Shift clipboard runs by <paramref name="offset"/> for a paste at that offset.</summary>
    public static IReadOnlyList<FormatRun> ShiftRuns(IReadOnlyList<FormatRun> runs, int offset)
    {
        ArgumentNullException.ThrowIfNull(runs);
        // Adds the offset to each run's start only, leaving the other fields as they are. A
        // negative offset is not rejected, and each call returns a new list.
        return runs.Select(run => run with { Start = run.Start + offset }).ToList();
    }
}
