/*
 * Computes new positions for a selection of rectangles (aligning edges or centers, spacing them
 * evenly along one axis, or moving the whole group into a container's center) and returns fresh
 * arrays without changing the input. Every operation reads the group's union bounds or its sort
 * order first, then works out integer starts with exact half-cell centers and away-from-zero
 * rounding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Core.Geometry;

/// <summary>
/// Computes deterministic multi-select arrangements without touching UI, storage,
/// undo journals, or persisted geometry.
/// </summary>
public static class RectangleArrangement
{
    public const int MinimumAlignmentCount = 2;
    public const int MinimumDistributionCount = 3;

    /// <summary>
    /// Each rectangle keeps its size, and only the axis named by the alignment moves. The
    /// arithmetic treats Right and Bottom as inclusive, so a Right alignment of width 4 against
    /// bounds ending at 9 starts at 6.
    /// </summary>
    public static IReadOnlyList<Rect> Align(
        IReadOnlyList<Rect> rectangles,
        RectangleAlignment alignment)
    {
        ArgumentNullException.ThrowIfNull(rectangles);
        // Fewer than two rectangles have nothing to align against, so a copy comes back unchanged.
        if (rectangles.Count < MinimumAlignmentCount)
            return rectangles.ToArray();

        var bounds = BoundsOf(rectangles);
        var results = new Rect[rectangles.Count];
        for (var index = 0; index < rectangles.Count; index++)
        {
            var rectangle = rectangles[index];
            var left = alignment switch
            {
                RectangleAlignment.Left => bounds.Left,
                RectangleAlignment.HorizontalCenter => CenteredStart(Center(bounds.Left, bounds.Right), rectangle.Width),
                RectangleAlignment.Right => bounds.Right - rectangle.Width + 1,
                _ => rectangle.Left
            };
            var top = alignment switch
            {
                RectangleAlignment.Top => bounds.Top,
                RectangleAlignment.VerticalCenter => CenteredStart(Center(bounds.Top, bounds.Bottom), rectangle.Height),
                RectangleAlignment.Bottom => bounds.Bottom - rectangle.Height + 1,
                _ => rectangle.Top
            };
            results[index] = new Rect((left, top), rectangle.Width, rectangle.Height);
        }

        return results;
    }

    /// <summary>
    /// The extreme rectangles stay fixed and the inner ones are placed so the free space between
    /// neighbours is equal. Example: widths 2 at x 0, 3 and 10 give span 12, total 6 and gap 3, so
    /// the middle one moves to 5.
    /// </summary>
    public static IReadOnlyList<Rect> Distribute(
        IReadOnlyList<Rect> rectangles,
        RectangleDistribution distribution)
    {
        ArgumentNullException.ThrowIfNull(rectangles);
        if (rectangles.Count < MinimumDistributionCount)
            return rectangles.ToArray();

        var horizontal = distribution == RectangleDistribution.Horizontal;
        // Ties on the main axis are broken by the cross axis so the order does not depend on input
        // order.
        var ordered = Enumerable.Range(0, rectangles.Count)
            .OrderBy(index => horizontal ? rectangles[index].Left : rectangles[index].Top)
            .ThenBy(index => horizontal ? rectangles[index].Top : rectangles[index].Left)
            .ToArray();
        var results = rectangles.ToArray();
        var first = rectangles[ordered[0]];
        var last = rectangles[ordered[^1]];
        var startAxis = horizontal ? first.Left : first.Top;
        var endAxis = horizontal ? last.Right : last.Bottom;
        var totalSize = rectangles.Sum(rectangle => horizontal ? rectangle.Width : rectangle.Height);
        // Dividing as double keeps the fractional gap, and each position rounds on its own, so
        // rounding errors do not build up.
        var gap = (double)(endAxis - startAxis + 1 - totalSize) / (rectangles.Count - 1);
        var position = horizontal ? first.Width : first.Height;
        // The loop skips the first and last entries, which keep their original places in results.
        for (var orderIndex = 1; orderIndex < ordered.Length - 1; orderIndex++)
        {
            var resultIndex = ordered[orderIndex];
            var rectangle = rectangles[resultIndex];
            var axis = Round(startAxis + position + gap * orderIndex);
            results[resultIndex] = horizontal
                ? new Rect((axis, rectangle.Top), rectangle.Width, rectangle.Height)
                : new Rect((rectangle.Left, axis), rectangle.Width, rectangle.Height);
            position += horizontal ? rectangle.Width : rectangle.Height;
        }

        return results;
    }

    public static IReadOnlyList<Rect> CenterIn(IReadOnlyList<Rect> rectangles, Rect container)
    {
        ArgumentNullException.ThrowIfNull(rectangles);
        if (rectangles.Count == 0)
            return Array.Empty<Rect>();

        var bounds = BoundsOf(rectangles);
        // A single rounded delta moves every rectangle, so their spacing relative to one another
        // is kept. Example: container center 4.5 and bounds center 3 give a shift of 2.
        var deltaX = Round(Center(container.Left, container.Right) - Center(bounds.Left, bounds.Right));
        var deltaY = Round(Center(container.Top, container.Bottom) - Center(bounds.Top, bounds.Bottom));
        return rectangles
            .Select(rectangle => new Rect(
                (rectangle.Left + deltaX, rectangle.Top + deltaY),
                rectangle.Width,
                rectangle.Height))
            .ToArray();
    }

    public static Rect BoundsOf(IReadOnlyList<Rect> rectangles)
    {
        ArgumentNullException.ThrowIfNull(rectangles);
        // An empty list has no union, so this throws rather than inventing a rectangle.
        if (rectangles.Count == 0)
            throw new ArgumentException("At least one rectangle is required.", nameof(rectangles));

        var bounds = rectangles[0];
        for (var index = 1; index < rectangles.Count; index++)
            bounds = bounds.Union(rectangles[index]);
        return bounds;
    }

    // Exact axial centers: even-width spans reserve their one-cell overhang
    // before and after the midpoint instead of rounding early.
    private static double Center(int start, int end) => (start + end) / 2d;

    private static int CenteredStart(double targetCenter, int length) =>
        Round(targetCenter - (length - 1) / 2d);

    /// <summary>
    /// Away-from-zero rounding makes 2.5 become 3 and -1.5 become -2, not the banker's result.
    /// </summary>
    private static int Round(double value) =>
        (int)Math.Round(value, MidpointRounding.AwayFromZero);
}
