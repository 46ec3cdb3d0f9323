/*
 * Lays out items in a serpentine grid of at most itemsPerRow per row and hangs each item's
 * children in a centered block below it. Calculate validates the inputs, packs each item's
 * children through PackChildren into offsets from the item center, and places rows at increasing
 * y. It then asks BuildSpineRoutes for paths between consecutive items and adds a straight segment
 * from each item to each of its children.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;
using System.Linq;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Centers and ChildCenters follow the order of the items and their Children; SpineRoutes[i] links
/// item i to item i + 1, and Bottom is the lowest extent of the last row.
/// </summary>
public sealed record WrappedSpineLayoutResult(
    IReadOnlyList<PointD> Centers,
    IReadOnlyList<IReadOnlyList<PointD>> ChildCenters,
    IReadOnlyList<IReadOnlyList<PointD>> SpineRoutes,
    IReadOnlyList<IReadOnlyList<IReadOnlyList<PointD>>> ChildRoutes,
    double Bottom);

public static class WrappedSpineLayout
{
    public static WrappedSpineLayoutResult Calculate(
        IReadOnlyList<WrappedSpineItem> items,
        double startY,
        double startX,
        int itemsPerRow,
        double columnSpacing,
        double rowGap,
        double childSlotGap,
        double childHorizontalGap,
        double childVerticalGap,
        double childTopGap,
        double wrapRouteClearance)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (itemsPerRow <= 0) throw new ArgumentOutOfRangeException(nameof(itemsPerRow));
        if (columnSpacing <= 0) throw new ArgumentOutOfRangeException(nameof(columnSpacing));
        // The child slot width is columnSpacing minus childSlotGap, and this check keeps it
        // positive.
        if (childSlotGap < 0 || columnSpacing <= childSlotGap) throw new ArgumentOutOfRangeException(nameof(childSlotGap));
        if (rowGap < 0) throw new ArgumentOutOfRangeException(nameof(rowGap));
        if (childHorizontalGap < 0) throw new ArgumentOutOfRangeException(nameof(childHorizontalGap));
        if (childVerticalGap < 0) throw new ArgumentOutOfRangeException(nameof(childVerticalGap));
        if (childTopGap < 0) throw new ArgumentOutOfRangeException(nameof(childTopGap));
        if (items.Count == 0) return new WrappedSpineLayoutResult(Array.Empty<PointD>(), Array.Empty<IReadOnlyList<PointD>>(), Array.Empty<IReadOnlyList<PointD>>(), Array.Empty<IReadOnlyList<IReadOnlyList<PointD>>>(), startY);

        var centers = new PointD[items.Count];
        var childCenters = new IReadOnlyList<PointD>[items.Count];
        var childSlotWidth = columnSpacing - childSlotGap;
        // Every item must fit in the child slot width, so neighbouring items stay at least
        // childSlotGap apart.
        if (items.Any(item => item.Width <= 0 || item.Height <= 0 || item.Width > childSlotWidth)) throw new ArgumentOutOfRangeException(nameof(items));
        var packedChildren = items.Select(item => PackChildren(item.Children, childSlotWidth, childHorizontalGap, childVerticalGap)).ToArray();
        double rowY = startY;
        for (int rowStart = 0; rowStart < items.Count; rowStart += itemsPerRow)
        {
            int rowEnd = Math.Min(rowStart + itemsPerRow, items.Count);
            double rowSpineHeight = 0;
            for (int i = rowStart; i < rowEnd; i++) rowSpineHeight = Math.Max(rowSpineHeight, items[i].Height);
            double centerY = rowY + rowSpineHeight / 2;
            // rowHeight is measured downward from the row's center line; it starts at half the
            // spine height and grows when children hang lower.
            double rowHeight = rowSpineHeight / 2;
            // Odd rows are mirrored, so a short odd last row fills from the right: with 3 per row
            // and 5 items, items 3 and 4 sit in columns 2 and 1.
            bool leftToRight = rowStart / itemsPerRow % 2 == 0;
            for (int i = rowStart; i < rowEnd; i++)
            {
                int columnIndex = i - rowStart;
                int column = leftToRight ? columnIndex : itemsPerRow - 1 - columnIndex;
                var center = new PointD(startX + column * columnSpacing, centerY);
                centers[i] = center;

                var packedChild = packedChildren[i];
                // Children start below the tallest item in the row, not below their own item, so
                // the child blocks of a row share a top.
                double childTop = centerY + rowSpineHeight / 2 + childTopGap;
                childCenters[i] = packedChild.Centers
                    .Select(child => new PointD(center.X + child.X, childTop + child.Y))
                    .ToArray();
                if (packedChild.Centers.Count > 0)
                    rowHeight = Math.Max(rowHeight, rowSpineHeight / 2 + childTopGap + packedChild.Height);
            }
            // The next row starts rowGap below this row's lowest extent; the returned Bottom
            // removes that trailing gap.
            rowY = centerY + rowHeight + rowGap;
        }

        var spineRoutes = BuildSpineRoutes(items, centers, childCenters, itemsPerRow, wrapRouteClearance);
        var childRoutes = centers
            .Select((center, index) => (IReadOnlyList<IReadOnlyList<PointD>>)childCenters[index]
                .Select(childCenter => (IReadOnlyList<PointD>)[center, childCenter])
                .ToArray())
            .ToArray();
        return new(centers, childCenters, spineRoutes, childRoutes, rowY - rowGap);
    }

    /// <summary>
    /// At a wrap, the route leaves sideways to a wall beyond both rows, runs vertically, and turns
    /// back in.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<PointD>> BuildSpineRoutes(
        IReadOnlyList<WrappedSpineItem> items,
        IReadOnlyList<PointD> centers,
        IReadOnlyList<IReadOnlyList<PointD>> childCenters,
        int itemsPerRow,
        double clearance)
    {
        if (items.Count < 2) return Array.Empty<IReadOnlyList<PointD>>();
        var routes = new IReadOnlyList<PointD>[items.Count - 1];
        for (int next = 1; next < items.Count; next++)
        {
            int previous = next - 1;
            var start = centers[previous];
            var end = centers[next];
            if (next % itemsPerRow != 0)
            {
                routes[previous] = [start, end];
                continue;
            }

            // The wall scan covers the row being left and the row being entered.
            int firstIndex = previous / itemsPerRow * itemsPerRow;
            int nextStart = next / itemsPerRow * itemsPerRow;
            int lastIndex = Math.Min(nextStart + itemsPerRow, items.Count);
            // An even previous row ends on the right, so the wall tracks the largest right edge;
            // otherwise it tracks the smallest left edge.
            bool rightward = previous / itemsPerRow % 2 == 0;
            double wall = rightward ? double.NegativeInfinity : double.PositiveInfinity;
            for (int index = firstIndex; index < lastIndex; index++)
            {
                double halfWidth = items[index].Width / 2;
                wall = rightward
                    ? Math.Max(wall, centers[index].X + halfWidth)
                    : Math.Min(wall, centers[index].X - halfWidth);
                for (int childIndex = 0; childIndex < childCenters[index].Count; childIndex++)
                {
                    var childCenter = childCenters[index][childIndex];
                    // childCenters[index] follows the order of items[index].Children, so one index
                    // pairs each center with that child's width.
                    double childHalfWidth = items[index].Children[childIndex].Width / 2;
                    wall = rightward
                        ? Math.Max(wall, childCenter.X + childHalfWidth)
                        : Math.Min(wall, childCenter.X - childHalfWidth);
                }
            }

            // Example: 3 per row, spacing 100, startX 0, childless items 40 wide, clearance 10:
            // items 2 and 3 both sit at x 200, the wall is 220 + 10 = 230, and the route is (200,
            // y0), (230, y0), (230, y1), (200, y1).
            wall += rightward ? clearance : -clearance;
            routes[previous] = [start, new(wall, start.Y), new(wall, end.Y), end];
        }
        return routes;
    }

    /// <summary>
    /// Fills rows greedily within slotWidth, centers each row on x 0 and stacks rows down from y 0;
    /// Height counts the gaps between rows but none after the last row.
    /// </summary>
    private static PackedChildren PackChildren(IReadOnlyList<WrappedSpineChild> children, double slotWidth, double horizontalGap, double verticalGap)
    {
        ArgumentNullException.ThrowIfNull(children);
        if (children.Count == 0) return new PackedChildren(Array.Empty<PointD>(), 0);

        if (children.Any(child => child.Width <= 0 || child.Height <= 0 || child.Width > slotWidth)) throw new ArgumentOutOfRangeException(nameof(children));

        var centers = new PointD[children.Count];
        int index = 0;
        double rowY = 0;
        while (index < children.Count)
        {
            int rowStart = index;
            double rowWidth = 0;
            double rowHeight = 0;
            while (index < children.Count)
            {
                var child = children[index];
                double nextWidth = index == rowStart ? child.Width : rowWidth + horizontalGap + child.Width;
                if (nextWidth > slotWidth && index > rowStart) break;

                rowWidth = nextWidth;
                rowHeight = Math.Max(rowHeight, child.Height);
                index++;
            }

            // Example: slotWidth 100, gap 10, widths 40, 40, 40: the first row takes two children,
            // width 90, centered at -25 and 25, and the third child starts a new row centered at
            // 0.
            double childX = -rowWidth / 2;
            for (int i = rowStart; i < index; i++)
            {
                var child = children[i];
                centers[i] = new(childX + child.Width / 2, rowY + rowHeight / 2);
                childX += child.Width + horizontalGap;
            }
            rowY += rowHeight;
            if (index < children.Count) rowY += verticalGap;
        }
        return new(centers, rowY);
    }

    private sealed record PackedChildren(IReadOnlyList<PointD> Centers, double Height);
}
