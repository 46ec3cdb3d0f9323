/*
 * Maps integer indices onto fixed-length spaces laid end to end from zero, where space k covers
 * indices k*spaceLength up to but not including (k+1)*spaceLength. GetParentSpaceCoord turns an
 * index into its space number and GetSpaceIndexRange turns a space number back into an index
 * range. The remaining methods combine these two to find the range of an index's space, scale a
 * range of spaces, list the spaces an item touches and join them into one span.
 */
using Elvoro.Core.Geometry.Ranges;

namespace Elvoro.Core.Support.Engines;

public static class SpacingEngine
{
    public static int GetParentSpaceCoord(int index, int spaceLength)
    {
        if (spaceLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(spaceLength), "Space length must be positive.");

        // Integer division gives the space number; for example, index 9 with length 4 gives space
        // 2.
        return index / spaceLength;
    }

    public static HalfOpenRange GetSpaceIndexRange(int spaceIndex, int spaceLength)
    {
        if (spaceLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(spaceLength), "Space length must be positive.");

        return new HalfOpenRange(spaceIndex * spaceLength, spaceLength);
    }

    public static HalfOpenRange GetParentSpaceIndexRange(int index, int spaceLength)
    {
        if (spaceLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(spaceLength), "Space length must be positive.");

        var parentSpaceIndex = GetParentSpaceCoord(index, spaceLength);
        return GetSpaceIndexRange(parentSpaceIndex, spaceLength);
    }

    public static HalfOpenRange SpaceRangeToIndexRange(HalfOpenRange spaceRange, int spaceLength)
    {
        // Scales both ends by the length; for example, spaces (2, 3) with length 4 become indices
        // (8, 12).
        return new HalfOpenRange(spaceRange.Start * spaceLength, spaceRange.Length * spaceLength);
    }

    public static IReadOnlyList<HalfOpenRange> GetItemSpaces(HalfOpenRange item, int spaceLength)
    {
        if (item.Length <= 0)
            throw new ArgumentOutOfRangeException(nameof(item), "Item length must be positive.");

        if (spaceLength <= 0)
            throw new ArgumentOutOfRangeException(nameof(spaceLength), "Space length must be positive.");

        var result = new List<HalfOpenRange>();

        var firstSpace = GetParentSpaceCoord(item.Start, spaceLength);
        // End is exclusive, so End - 1 is the item's last index; for example, item (5, 6) with
        // length 4 ends at 11, so the last index is 10, and it touches spaces 1 and 2.
        var lastSpace = GetParentSpaceCoord(item.End - 1, spaceLength);

        for (var spaceIndex = firstSpace; spaceIndex <= lastSpace; spaceIndex++)
            result.Add(GetSpaceIndexRange(spaceIndex, spaceLength));

        return result;
    }

    public static HalfOpenRange GetItemSpaceBounds(HalfOpenRange item, int spaceLength)
    {
        var spaces = GetItemSpaces(item, spaceLength);
        var first = spaces[0];
        var last = spaces[^1];
        // The list is never empty because GetItemSpaces throws on a non-positive length; the span
        // above becomes (4, 8).
        return new HalfOpenRange(first.Start, last.End - first.Start);
    }
}
