using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvoro.VisualCore.Map;

/// <summary>Derives visually distinguishable initials for map chips.</summary>
public static class MapChipInitials
{
    /// <summary>Returns uppercase initials, using two letters when single initials are ambiguous.</summary>
    public static string[] Disambiguate(IReadOnlyList<string> names)
    {
        // The result matches the input order one to one. An empty input returns an empty array.
        var result = new string[names.Count];
        if (names.Count == 0)
        {
            return result;
        }

        var counts = new Dictionary<char, int>();
        for (int index = 0; index < names.Count; index++)
        {
            // Blank names all map to '?', so two or more blank names count as a clash with each
            // other.
            char initial = SingleInitial(names[index]);
            counts[initial] = counts.GetValueOrDefault(initial) + 1;
        }

        for (int index = 0; index < names.Count; index++)
        {
            string name = names[index];
            char initial = SingleInitial(name);
            // Every name that shares an initial gets two letters, including the first such name,
            // so no single letter stays ambiguous.
            result[index] = counts[initial] > 1 ? TwoLetterPrefix(name) : initial.ToString();
        }

        return result;
    }

    private static char SingleInitial(string name)
    {
        string candidate = name.Trim();
        return candidate.Length == 0 ? '?' : char.ToUpperInvariant(candidate[0]);
    }

    private static string TwoLetterPrefix(string name)
    {
        string candidate = name.Trim();
        if (candidate.Length == 0)
        {
            return "?";
        }

        // The second letter is lowercase, so "Anna" and "Andrew" both give "An". Two-letter
        // prefixes can still collide.
        return candidate.Length == 1
            ? char.ToUpperInvariant(candidate[0]).ToString()
            : $"{char.ToUpperInvariant(candidate[0])}{char.ToLowerInvariant(candidate[1])}";
    }
}

/// <summary>
/// Pure world-space arrangement for locations that otherwise share an authored map point.
/// </summary>
public static class MapClusterLayout
{
    // One full em per character is a deliberately conservative width that reserves at least
    // enough horizontal space for every rendered label character.
    private const double ConservativeLabelWidthPerFontUnit = 1.0;

    // The readable label box is one em high plus vertical padding in the presentation; the extra
    // 35% keeps the immutable reservation independent of antialiasing and final text shaping.
    private const double ConservativeLabelHeightPerFontUnit = 1.35;

    public const int MaximumPerRow = 5;
    public const double HorizontalSpacing = 34;
    public const double FirstRowOffsetY = 28;

    // Comfortably exceeds the ordinary location marker's visual footprint.
    public const double RowSpacing = 46;

    /// <summary>World offset for a vertical-progress-ordered slot within a cluster.</summary>
    public static (double X, double Y) SlotWorld(int index, int count)
    {
        if (index < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (count <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        if (index >= count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        int row = index / MaximumPerRow;
        int column = index % MaximumPerRow;
        // The last row may be partly filled and is centred on its own count. For example, with 7
        // slots the second row has 2 markers, at X -17 and +17.
        int rowCount = Math.Min(MaximumPerRow, count - row * MaximumPerRow);
        return ((column - (rowCount - 1) / 2.0) * HorizontalSpacing, FirstRowOffsetY + row * RowSpacing);
    }

    /// <summary>
    /// Returns the number of individual markers immediately realized, the number of spatially
    /// compressed overflow locations, and the total visible slot count including any overflow
    /// representative. For ten, the fifth (zero-based index four) represents the six compressed locations.
    /// </summary>
    public static (int Individual, int Compressed, int VisibleSlots) VisibleSlots(int count)
    {
        if (count <= 0)
        {
            return (0, 0, 0);
        }

        if (count <= MaximumPerRow)
        {
            return (count, 0, count);
        }

        // One slot of the row is given to the overflow marker. For ten locations, four are shown
        // individually and the fifth slot stands for the remaining six.
        int individual = MaximumPerRow - 1;
        int compressed = count - individual;
        return (individual, compressed, individual + 1);
    }

    /// <summary>Resolves the immediately rendered locations and at most one overflow representative.</summary>
    /// <remarks>
    /// Overflow geometry remains derived from only counts and fixed layout constants. Identity can
    /// be derived separately from map-local placement by <see cref="OverflowChipIdentity"/>.
    /// </remarks>
    public static ClusterRealization Realize(int count)
    {
        var (individual, compressed, visibleSlots) = VisibleSlots(count);
        if (visibleSlots <= 0)
        {
            return new ClusterRealization(
                System.Collections.Immutable.ImmutableArray<(double X, double Y)>.Empty,
                0,
                default);
        }

        var visible = System.Collections.Immutable.ImmutableArray.CreateBuilder<(double X, double Y)>(individual);
        for (int index = 0; index < individual; index++)
        {
            // Slots are laid out over visibleSlots, not count, so the overflow marker sits in the
            // same row as the individual ones.
            visible.Add(SlotWorld(index, visibleSlots));
        }

        (double X, double Y) overflowSlot = compressed <= 0
            ? default
            : SlotWorld(individual, visibleSlots);
        return new ClusterRealization(visible.MoveToImmutable(), compressed, overflowSlot);
    }

    /// <summary>
    /// Derives an overflow representative's stable task identity from its immutable map-local
    /// placement and held state.
    /// </summary>
    public static Guid OverflowChipIdentity(double locationX, double locationY, bool held)
    {
        // The identity is the raw bytes of both coordinates. The same placement always gives the
        // same Guid, and any change in a coordinate's bits gives a different one.
        Span<byte> bytes = stackalloc byte[16];
        BitConverter.TryWriteBytes(bytes[..8], locationX);
        BitConverter.TryWriteBytes(bytes[8..], locationY);

        // Held representatives invert the first byte so both states keep distinct identities
        // for the same placement.
        if (held)
        {
            bytes[0] ^= 0xFF;
        }

        return new Guid(bytes);
    }

    /// <summary>
    /// World-unit half extents and centre of the cluster's visible slot positions, each half
    /// extent widened by the perimeter padding.
    /// </summary>
    public static (double HalfWidth, double HalfHeight, double CenterX, double CenterY) FootprintExtents(
        int count,
        double perimeterPadding = 0)
    {
        if (perimeterPadding < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(perimeterPadding));
        }

        int slots = VisibleSlots(count).VisibleSlots;
        if (slots <= 0)
        {
            return (0, 0, 0, 0);
        }

        // The extents start from reversed extremes and are narrowed by every slot. A single slot
        // gives zero half-extents before padding.
        var minX = double.MaxValue;
        var maxX = double.MinValue;
        var minY = double.MaxValue;
        var maxY = double.MinValue;
        for (int index = 0; index < slots; index++)
        {
            var (x, y) = SlotWorld(index, slots);
            minX = Math.Min(minX, x);
            maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y);
            maxY = Math.Max(maxY, y);
        }

        return ((maxX - minX) / 2 + perimeterPadding, (maxY - minY) / 2 + perimeterPadding, (minX + maxX) / 2, (minY + maxY) / 2);
    }

    /// <summary>
    /// Worst-case presentation-box world-space reservation for a cluster-hidden location label.
    /// </summary>
    /// <remarks>
    /// Positions use the Web canvas's +Y-down coordinate convention. The returned rectangle is a
    /// closed readable box, including its exterior background padding.
    /// </remarks>
    public static MapClusterSeparation.ReservedArea LocationLabelReservedArea(
        double worldX,
        double worldY,
        double regionTopOffsetWorld,
        int labelCharacterCount,
        double markerWorldRadius,
        double labelFontWorldSize,
        double labelGapWorld,
        double labelBoxPaddingX,
        double labelBoxPaddingY)
    {
        if (labelCharacterCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(labelCharacterCount));
        }

        if (regionTopOffsetWorld < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(regionTopOffsetWorld));
        }

        double labelWidth = labelCharacterCount * labelFontWorldSize * ConservativeLabelWidthPerFontUnit;
        double labelHeight = labelFontWorldSize * ConservativeLabelHeightPerFontUnit;
        // A positive region offset places the label above the point, starting one font size to the
        // left. Otherwise it sits to the right of the marker, past its radius and the gap,
        // vertically centred on the point.
        double left = regionTopOffsetWorld > 0
            ? worldX - labelFontWorldSize
            : worldX + markerWorldRadius + labelGapWorld;
        double top = regionTopOffsetWorld > 0
            ? worldY - regionTopOffsetWorld - labelFontWorldSize - labelBoxPaddingY
            : worldY - labelFontWorldSize / 2;

        // The box is widened by the padding on every side. A label with zero characters still
        // reserves its padding and full height.
        return new MapClusterSeparation.ReservedArea(
            left - labelBoxPaddingX,
            top - labelBoxPaddingY,
            left + labelWidth + labelBoxPaddingX,
            top + labelHeight + labelBoxPaddingY);
    }
    public readonly record struct ClusterRealization(
        System.Collections.Immutable.ImmutableArray<(double X, double Y)> Visible,
        int OverflowCount,
        (double X, double Y) OverflowSlot)
    {
        public bool HasOverflow => OverflowCount > 0;
    }
}
