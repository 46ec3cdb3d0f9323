/*
 * Turns a folder tree of item extents into depth-tagged index spans, then serves chart layout in
 * two ways: tiling spans into continuous floating x-ranges that can be quantized back to item
 * indices, and grouping items into buckets at one chosen depth. WalkFolderTree produces the spans
 * that TileSpans, BuildBuckets and RemapSpans consume. BuildBuckets output is ordered and
 * contiguous from item 0 to the last item, and RemapSpans and BucketIndexForItem binary-search it
 * on that basis. Every method is static and keeps no state between calls.
 */
namespace Elvoro.VisualCore.Charts;

/// <summary>Platform-neutral Thread hierarchy walking and x-range snapping.</summary>
public static class HierarchyBucketMath
{
    /// <summary>
    /// Folds each root at depth 0 into one shared list; because FoldFolder appends a folder after
    /// its children, descendants precede their ancestors in the result.
    /// </summary>
    public static IReadOnlyList<IndexedHierarchySpan> WalkFolderTree(
        IReadOnlyList<HierarchyWalkFolder> roots)
    {
        ArgumentNullException.ThrowIfNull(roots);
        var spans = new List<IndexedHierarchySpan>();
        foreach (var root in roots)
            FoldFolder(root, 0, spans);
        return spans;
    }

    private static (int Min, int Max)? FoldFolder(
        HierarchyWalkFolder folder,
        int depth,
        List<IndexedHierarchySpan> spans)
    {
        // Sentinels start inverted so that a folder whose subtree holds no extents still has max <
        // min at the end.
        int min = int.MaxValue;
        int max = int.MinValue;
        // Start and end are tracked separately, so own extents (2,4) and (6,9) give [2,9] even
        // across the gap.
        foreach (var (start, end) in folder.OwnItemExtents)
        {
            if (start < min) min = start;
            if (end > max) max = end;
        }

        foreach (var child in folder.Children)
        {
            // Children sit one level deeper; their bounds widen this folder's range, and a child
            // with no items returns null and contributes nothing.
            var childBounds = FoldFolder(child, depth + 1, spans);
            if (childBounds is { } bounds)
            {
                if (bounds.Min < min) min = bounds.Min;
                if (bounds.Max > max) max = bounds.Max;
            }
        }

        // Empty subtrees add no span and report null so ancestors ignore them; a lone inverted
        // extent such as (5,3) also lands here.
        if (max < min)
            return null;

        spans.Add(new IndexedHierarchySpan(folder.Label, min, max, depth, folder.FolderId));
        return (min, max);
    }

    /// <summary>Tiles a disjoint hierarchy from 0.5 before each visible span through 0.5 after it.</summary>
    public static IReadOnlyList<TiledHierarchySpan> TileSpans(
        IReadOnlyList<IndexedHierarchySpan> spans,
        int itemCount)
    {
        ArgumentNullException.ThrowIfNull(spans);
        ArgumentOutOfRangeException.ThrowIfNegative(itemCount);
        // Either empty input yields nothing, which also keeps maximumIndex below from going
        // negative.
        if (spans.Count == 0 || itemCount == 0) return [];

        // Rows are ordered by depth; the shallowest depth present, not necessarily 0, forms the
        // top row and is tiled as one sequence.
        var rows = spans.GroupBy(span => span.Depth).OrderBy(group => group.Key).ToArray();
        var result = new List<TiledHierarchySpan>(spans.Count);
        double maximumIndex = itemCount - 1.0;
        var parents = rows[0].OrderBy(span => span.StartIndex).ToArray();
        AddTiledRow(result, parents, maximumIndex);
        for (int rowIndex = 1; rowIndex < rows.Length; rowIndex++)
        {
            var children = rows[rowIndex].OrderBy(span => span.StartIndex).ToArray();
            // Each deeper row is tiled separately under each parent, using only children inside
            // that parent's item range, so midpoints never bridge two parents; a child inside no
            // parent is not emitted.
            foreach (var parent in parents)
            {
                var descendants = children
                    .Where(child => child.StartIndex >= parent.StartIndex && child.EndIndex <= parent.EndIndex)
                    .ToArray();
                AddTiledRow(result, descendants, maximumIndex);
            }
            // The whole sorted child row, not only emitted children, becomes the parent set for
            // the next depth.
            parents = children;
        }

        return result;
    }

    /// <summary>Quantizes tiled floating bounds back to canonical item indices.</summary>
    public static IndexedHierarchySpan QuantizeTiledSpan(
        string label,
        double startIndex,
        double endIndex,
        int depth,
        int itemCount)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(itemCount);
        if (!double.IsFinite(startIndex))
            throw new ArgumentOutOfRangeException(nameof(startIndex));
        if (!double.IsFinite(endIndex))
            throw new ArgumentOutOfRangeException(nameof(endIndex));

        // Ceiling and floor pull tiled bounds inward to whole items, so a tiled range 3.5..7.5
        // returns to [4,7]; clamping keeps results inside 0..itemCount-1. No folder id is passed
        // along.
        return new IndexedHierarchySpan(
            label,
            Math.Clamp((int)Math.Ceiling(startIndex), 0, itemCount - 1),
            Math.Clamp((int)Math.Floor(endIndex), 0, itemCount - 1),
            depth);
    }

    /// <summary>Builds contiguous inclusive buckets whose boundaries cover every canonical item once.
    /// A negative depth yields individual buckets.</summary>
    public static IReadOnlyList<IndexedHierarchyBucket> BuildBuckets(
        int itemCount,
        IReadOnlyList<IndexedHierarchySpan> spans,
        int selectedDepth)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(itemCount);
        ArgumentNullException.ThrowIfNull(spans);
        if (itemCount == 0) return [];
        // A negative depth ignores spans and yields one unlabelled bucket per item.
        if (selectedDepth < 0) return IndividualBuckets(itemCount);

        // Keeps spans at the chosen depth that touch 0..itemCount-1, clamps them into that range,
        // drops inverted ones, and sorts them for the gap-filling walk below.
        var selected = spans
            .Where(span => span.Depth == selectedDepth && span.EndIndex >= 0 && span.StartIndex < itemCount)
            .Select(span => span with
            {
                StartIndex = Math.Clamp(span.StartIndex, 0, itemCount - 1),
                EndIndex = Math.Clamp(span.EndIndex, 0, itemCount - 1),
            })
            .Where(span => span.EndIndex >= span.StartIndex)
            .OrderBy(span => span.StartIndex)
            .ThenBy(span => span.EndIndex)
            .ToArray();
        // When no span survives, falls back to one bucket per item rather than an empty list.
        if (selected.Length == 0) return IndividualBuckets(itemCount);

        var buckets = new List<IndexedHierarchyBucket>();
        int nextUncovered = 0;
        foreach (var span in selected)
        {
            // A span starting before the first uncovered item overlaps an earlier one, including
            // an exact duplicate.
            if (span.StartIndex < nextUncovered)
                throw new InvalidOperationException(
                    "Hierarchy spans at the same depth must not overlap.");

            // Fills the gap before the span with unlabelled single-item buckets; itemCount 6 with
            // spans [1,2] and [4,4] gives [0], [1-2], [3], [4], [5].
            AddIndividuals(buckets, nextUncovered, span.StartIndex);
            buckets.Add(new IndexedHierarchyBucket(
                span.Label,
                span.StartIndex,
                span.EndIndex));
            nextUncovered = span.EndIndex + 1;
        }

        // Covers items after the last span so buckets reach itemCount-1.
        AddIndividuals(buckets, nextUncovered, itemCount);
        return buckets;
    }

    /// <summary>Keeps shallower spans expressed in the current (possibly individual) bucket space.</summary>
    public static IReadOnlyList<IndexedHierarchySpan> RemapSpans(
        IReadOnlyList<IndexedHierarchySpan> spans,
        IReadOnlyList<IndexedHierarchyBucket> buckets,
        int maximumDepth)
    {
        ArgumentNullException.ThrowIfNull(spans);
        ArgumentNullException.ThrowIfNull(buckets);
        if (buckets.Count == 0) return [];

        var result = new List<IndexedHierarchySpan>();
        for (int spanIndex = 0; spanIndex < spans.Count; spanIndex++)
        {
            var span = spans[spanIndex];
            if (span.Depth > maximumDepth || span.EndIndex < span.StartIndex) continue;

            // Maps item indices to bucket indices, widening to whole buckets: with buckets
            // [0],[1-2],[3],[4],[5], span [2,4] starts in bucket 1 and ends in bucket 3, giving
            // [1,3].
            int firstBucket = FirstBucketEndingAtOrAfter(buckets, span.StartIndex);
            int lastBucket = LastBucketStartingAtOrBefore(buckets, span.EndIndex);
            // A span wholly after the last bucket has no first bucket, and one wholly before
            // bucket 0 gets lastBucket -1; both are skipped.
            if (firstBucket < 0 || lastBucket < firstBucket) continue;

            result.Add(span with
            {
                StartIndex = firstBucket,
                EndIndex = lastBucket,
            });
        }

        return result;
    }

    /// <summary>Returns the first bucket containing a canonical item, or -1.</summary>
    public static int BucketIndexForItem(
        IReadOnlyList<IndexedHierarchyBucket> buckets,
        int itemIndex)
    {
        ArgumentNullException.ThrowIfNull(buckets);
        // The search finds the candidate and the start check rejects items before it, so item -1
        // gives -1, as does an item past the last bucket.
        int bucketIndex = FirstBucketEndingAtOrAfter(buckets, itemIndex);
        return bucketIndex >= 0 && buckets[bucketIndex].StartIndex <= itemIndex
            ? bucketIndex
            : -1;
    }

    private static IndexedHierarchyBucket[] IndividualBuckets(int itemCount)
    {
        var buckets = new IndexedHierarchyBucket[itemCount];
        for (int index = 0; index < itemCount; index++)
            buckets[index] = new IndexedHierarchyBucket(null, index, index);
        return buckets;
    }

    private static void AddIndividuals(
        List<IndexedHierarchyBucket> buckets,
        int startIndex,
        int endExclusive)
    {
        for (int index = startIndex; index < endExclusive; index++)
            buckets.Add(new IndexedHierarchyBucket(null, index, index));
    }

    private static void AddTiledRow(
        List<TiledHierarchySpan> result,
        IReadOnlyList<IndexedHierarchySpan> spans,
        double maximumIndex)
    {
        for (int spanIndex = 0; spanIndex < spans.Count; spanIndex++)
        {
            var span = spans[spanIndex];
            // A span touching or overlapping its predecessor shares the midpoint boundary, so
            // [0,3] then [4,7] meet at 3.5; otherwise it extends half an item left.
            double tiledStart = spanIndex > 0 &&
                                spans[spanIndex - 1].EndIndex + 1 >= span.StartIndex
                ? (spans[spanIndex - 1].EndIndex + span.StartIndex) / 2.0
                : span.StartIndex - 0.5;
            // The end mirrors this test against the next span, so [4,7] followed by [10,12] ends
            // at 7.5.
            double tiledEnd = spanIndex + 1 < spans.Count &&
                              span.EndIndex + 1 >= spans[spanIndex + 1].StartIndex
                ? (span.EndIndex + spans[spanIndex + 1].StartIndex) / 2.0
                : span.EndIndex + 0.5;

            // Clamping keeps bounds between the first and last item, so a span starting at 0
            // starts at 0 rather than -0.5; Math.Max stops the end falling before the start.
            result.Add(new TiledHierarchySpan(
                span.Label,
                Math.Clamp(tiledStart, 0, maximumIndex),
                Math.Clamp(Math.Max(tiledEnd, tiledStart), 0, maximumIndex),
                span.Depth));
        }
    }

    /// <summary>
    /// Lower-bound search over buckets ordered by end index: returns the first bucket ending at or
    /// after itemIndex, or -1 if none, including for an empty list.
    /// </summary>
    private static int FirstBucketEndingAtOrAfter(
        IReadOnlyList<IndexedHierarchyBucket> buckets,
        int itemIndex)
    {
        int low = 0;
        int high = buckets.Count - 1;
        int result = -1;
        while (low <= high)
        {
            // Midpoint is computed without adding low and high, avoiding int overflow.
            int middle = low + ((high - low) >> 1);
            if (buckets[middle].EndIndex >= itemIndex)
            {
                result = middle;
                high = middle - 1;
            }
            else
            {
                low = middle + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Mirror search over buckets ordered by start: returns the last bucket starting at or before
    /// itemIndex, or -1 when every bucket starts later.
    /// </summary>
    private static int LastBucketStartingAtOrBefore(
        IReadOnlyList<IndexedHierarchyBucket> buckets,
        int itemIndex)
    {
        int low = 0;
        int high = buckets.Count - 1;
        int result = -1;
        while (low <= high)
        {
            int middle = low + ((high - low) >> 1);
            if (buckets[middle].StartIndex <= itemIndex)
            {
                result = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        return result;
    }
}
