/*
 * Answers positional queries over a list of length-bearing items whose start positions are read
 * through getStart. Items must be sorted by start, ascending, for the searches to be meaningful.
 * BinarySearchBound finds the first item at or after a position, and the overlap, containment and
 * neighbour queries build on it. Overlap and containment use HalfOpenRange built from each item's
 * start and Length. Two further helpers test a candidate range against a collection of existing
 * spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.Core.Geometry.Ranges;
using Elvoro.Core.Support.Interfaces.BaseProperties;

namespace Elvoro.Core.Support.Engines;

internal static class SpatialEngine<TLength> where TLength : ILength
{
    public static TLength? GetItemInSpace(IReadOnlyList<TLength> items, Func<TLength, int> getStart, int index,
        int spaceLength)
    {
        // An item is returned only when exactly one item overlaps the computed space; no items or
        // several items give default.
        var range = SpacingEngine.GetParentSpaceIndexRange(index, spaceLength);
        var results = GetItemsOverlapping(items, getStart, range).ToList();

        if (results.Count != 1)
            return default;

        return results[0];
    }

    public static int BinarySearchBound(IReadOnlyList<TLength> items, Func<TLength, int> getStart,
        int startIndex, bool strict)
    {
        var lo = 0;
        // Returns the index of the first item whose start is at or after startIndex, or strictly
        // after it when strict is set, and returns Count when there is none. For starts [0, 5, 10]
        // and startIndex 5, non-strict gives 1, strict gives 2, and startIndex 11 gives 3.
        var hi = items.Count - 1;
        var firstMatch = items.Count; // default: nothing found

        while (lo <= hi)
        {
            var mid = lo + (hi - lo) / 2;
            var current = getStart(items[mid]);

            var matches = strict ? current > startIndex : current >= startIndex;

            if (matches)
            {
                firstMatch = mid;
                hi = mid - 1;
            }
            else
            {
                lo = mid + 1;
            }
        }

        return firstMatch;
    }

    private static HalfOpenRange ToRange(TLength item, Func<TLength, int> getStart) =>
        new(getStart(item), item.Length);

    internal static IEnumerable<TLength> GetItemsOverlapping(
        IReadOnlyList<TLength> items,
        Func<TLength, int> getStart,
        HalfOpenRange range,
        IEnumerable<Guid>? ignoreIds = null,
        Func<TLength, Guid>? getId = null)
    {
        if (items.Count == 0) yield break;

        HashSet<Guid>? ignore = ignoreIds is null ? null : [..ignoreIds];

        var index = BinarySearchBound(items, getStart, range.Start, strict: false);

        // Steps back one item so that an item starting before range.Start but reaching into the
        // range is still examined.
        if (index > 0)
            index--;
        
        foreach (var item in items.Skip(index))
        {
            var itemRange = ToRange(item, getStart);

            // Since items are sorted by start, no later item can overlap once one starts at or
            // past the range end.
            if (itemRange.Start >= range.End)
                break;

            if (ignore is not null && getId is not null && ignore.Contains(getId(item)))
                continue;

            if (!itemRange.Overlaps(range))
                continue;

            yield return item;
        }
    }
    
    /// <summary>
    /// Keeps the overlapping items whose whole span lies inside the range.
    /// </summary>
    internal static IEnumerable<TLength> GetItemsFullyInside(
        IReadOnlyList<TLength> items,
        Func<TLength, int> getStart,
        HalfOpenRange range,
        IEnumerable<Guid>? ignoreIds = null,
        Func<TLength, Guid>? getId = null) =>
        
        GetItemsOverlapping(items, getStart, range, ignoreIds, getId)
            .Where(item => range.Contains(ToRange(item, getStart)));
    
    internal static bool RangeContainsOnlyWholeItems(
        IReadOnlyList<TLength> items,
        Func<TLength, int> getStart,
        HalfOpenRange range,
        IEnumerable<Guid>? ignoreIds = null,
        Func<TLength, Guid>? getId = null)
    {
        HashSet<Guid>? ignore = ignoreIds is null ? null : [..ignoreIds];

        var fullyInside = GetItemsFullyInside(items, getStart, range, ignore, getId);
        var overlapping = GetItemsOverlapping(items, getStart, range, ignore, getId);

        // The fully-inside items are a filtered subset of the overlapping items, so the sequences
        // are equal only when no item is cut by either range edge.
        return fullyInside.SequenceEqual(overlapping);
    }
    
    public static bool SpaceCrossesSpace(HalfOpenRange spaceToFit, IEnumerable<HalfOpenRange> existingSpaces)
    {
        foreach (var existing in existingSpaces)
        {
            // Only a partial overlap counts as crossing. With an existing space [10,20), a
            // candidate [15,25) crosses, [12,18) does not, and a candidate wrapping [5,25) also
            // crosses.
            if (existing.Overlaps(spaceToFit))
            {
                if (spaceToFit.Start < existing.Start || spaceToFit.End > existing.End)
                    return true;
            }
        }

        return false;
    }

    public static bool RangeFullyCoveredByExactlyOneSpace(HalfOpenRange candidate, IEnumerable<HalfOpenRange> existingSpaces)
    {
        HalfOpenRange? covering = null;

        foreach (var existing in existingSpaces)
        {
            if (!existing.Overlaps(candidate))
                continue;

            // Any space that touches the candidate without containing it rejects the candidate
            // immediately.
            if (!existing.Contains(candidate))
                return false;

            if (covering is not null)
                return false; // two spaces both fully cover — ambiguous, reject

            covering = existing;
        }

        return covering is not null;
    }

    public static TLength? GetItemContainingIndex(IReadOnlyList<TLength> items, Func<TLength, int> getStart, int index)
    {
        if (items.Count == 0)
            return default;

        // With a 5-long item starting at 0 and a 3-long item starting at 5, index 6 finds no start
        // at or after 6 (result 2), so the item starting at 5, which spans 5 to 8, is checked and
        // returned; index 5 matches that item's start directly.
        var index2 = BinarySearchBound(items, getStart, index, false);

        if (index2 < items.Count)
        {
            var candidate = items[index2];
            if (getStart(candidate) == index)
                return candidate;
        }

        var previousIndex = index2 - 1;
        if (previousIndex >= 0 && ToRange(items[previousIndex], getStart).Contains(index))
            return items[previousIndex];

        return default;
    }

    public static bool IndexIntersectsRange(IReadOnlyList<TLength> items, Func<TLength, int> getStart, int index)
    {
        var item = GetItemContainingIndex(items, getStart, index);
        // True only when the index falls strictly inside an item, not on its first position.
        return item is not null && getStart(item) < index;
    }

    internal static TLength? GetPreviousItem(
        IReadOnlyList<TLength> items, Func<TLength, int> getStart, TLength item)
    {
        if (items.Count == 0) return default;

        var anchor = getStart(item);
        // This locates the first item starting at or after the given item's start, and the entry
        // before it is taken as the previous item; default is returned when there is none.
        var index = BinarySearchBound(items, getStart, anchor, strict: false);

        return index > 0 && index < items.Count ? items[index - 1] : default;
    }

    internal static TLength? GetNextItem(
        IReadOnlyList<TLength> items, Func<TLength, int> getStart, TLength item)
    {
        if (items.Count == 0) return default;

        var anchor = getStart(item);
        var index = BinarySearchBound(items, getStart, anchor, strict: false);

        // Returns the entry after the located one, or default when the located one is last.
        return index >= 0 && index < items.Count - 1 ? items[index + 1] : default;
    }

    internal static IReadOnlyList<TLength> GetItemsAfter(
        IReadOnlyList<TLength> items, Func<TLength, int> getStart, TLength item)
    {
        if (items.Count == 0) return Array.Empty<TLength>();

        var anchor = getStart(item);
        var index = BinarySearchBound(items, getStart, anchor, strict: false);

        if (index < 0 || index >= items.Count - 1)
            return Array.Empty<TLength>();

        // Copies every item after the located one into a new array, so the result does not change
        // when the source list changes.
        var count = items.Count - (index + 1);
        var result = new TLength[count];
        for (var i = 0; i < count; i++)
            result[i] = items[index + 1 + i];

        return result;
    }

    internal static int GapAfterItem(
        IReadOnlyList<TLength> items, Func<TLength, int> getStart, TLength item)
    {
        var next = GetNextItem(items, getStart, item);

        // With no next item the gap is int.MaxValue; otherwise it is the next start minus this
        // item's end, so an item ending at 5 followed by one starting at 8 gives 3.
        return next is null
            ? int.MaxValue
            : getStart(next) - ToRange(item, getStart).End;
    }
}
