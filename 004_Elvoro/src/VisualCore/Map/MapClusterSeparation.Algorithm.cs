namespace Elvoro.VisualCore.Map;

using System;
using System.Collections.Generic;

/// <summary>
/// Determines pixel offsets that keep each cluster's footprint apart from the other clusters and clear of any
/// reserved screen areas. Each footprint is treated as a circle whose radius is the diagonal of its half extents,
/// and overlapping circles are pushed apart along the line between their centers, splitting the required
/// distance evenly. Footprints that overlap a reserved area are moved out of it by the shortest vertical or
/// horizontal step. The relaxation repeats until nothing moves or the iteration limit is reached.
/// </summary>
public static class MapClusterSeparation {
    /// <summary>
    /// Caps the relaxation passes, so dense clusters can still overlap slightly when the loop ends.
    /// </summary>
    private const int MaximumIterations = 12;
    private const double CoincidentEpsilon = 0.0001;

    public readonly record struct Footprint(
        double AnchorX,
        double AnchorY,
        double CenterOffsetX,
        double CenterOffsetY,
        double HalfWidth,
        double HalfHeight) {
        /// <summary>
        /// The circle passes through the rectangle's corners, so it always encloses the footprint
        /// and separation errs on the wide side.
        /// </summary>
        public double Radius => Math.Sqrt(HalfWidth * HalfWidth + HalfHeight * HalfHeight);
    }

    public readonly record struct ReservedArea(double Left, double Top, double Right, double Bottom);

    /// <summary>
    /// Resolves footprint overlaps and returns, for each input, the offset to add to that cluster's anchor
    /// so its footprint no longer overlaps any other cluster's.
    /// </summary>
    public static (double X, double Y)[] Resolve(IReadOnlyList<Footprint> footprints) =>
        Resolve(footprints, Array.Empty<ReservedArea>());

    public static (double X, double Y)[] Resolve(
        IReadOnlyList<Footprint> footprints,
        IReadOnlyList<ReservedArea> reservedAreas) {
        ArgumentNullException.ThrowIfNull(footprints);
        ArgumentNullException.ThrowIfNull(reservedAreas);

        var count = footprints.Count;
        var offsetX = new double[count];
        var offsetY = new double[count];
        // Empty input returns an empty array without entering the loop.
        if (count == 0) { return Pair(offsetX, offsetY); }

        for (var iteration = 0; iteration < MaximumIterations; iteration++) {
            var moved = false;
            for (var i = 0; i < count; i++) {
                for (var j = i + 1; j < count; j++) {
                    var a = footprints[i];
                    var b = footprints[j];
                    // Positions include the offsets applied so far, so pairs checked later in the
                    // same pass see earlier pushes.
                    var ax = a.AnchorX + a.CenterOffsetX + offsetX[i];
                    var ay = a.AnchorY + a.CenterOffsetY + offsetY[i];
                    var bx = b.AnchorX + b.CenterOffsetX + offsetX[j];
                    var by = b.AnchorY + b.CenterOffsetY + offsetY[j];
                    var dx = bx - ax;
                    var dy = by - ay;
                    var distance = Math.Sqrt(dx * dx + dy * dy);
                    var requiredGap = a.Radius + b.Radius;
                    if (distance >= requiredGap) { continue; }

                    double ux, uy;
                    // Coincident centers have no direction, so the pair is split along x: i moves
                    // left and j moves right.
                    if (distance < CoincidentEpsilon) {
                        ux = 1;
                        uy = 0;
                    } else {
                        ux = dx / distance;
                        uy = dy / distance;
                    }

                    // Each side moves half the shortfall. For example, radii 3 and 4 at distance 5
                    // give half = 1, which leaves the centers 7 apart.
                    var half = (requiredGap - distance) / 2;
                    offsetX[i] -= ux * half;
                    offsetY[i] -= uy * half;
                    offsetX[j] += ux * half;
                    offsetY[j] += uy * half;
                    moved = true;
                }
            }

            // Reserved areas are checked after the pairwise pass, and a move here can create new
            // overlaps for the next iteration to resolve.
            for (var i = 0; i < count; i++) {
                for (var area = 0; area < reservedAreas.Count; area++) {
                    moved |= MoveClearOfReservedArea(
                        footprints[i],
                        reservedAreas[area],
                        ref offsetX[i],
                        ref offsetY[i]);
                }
            }

            // Stops early only when a whole pass changed nothing.
            if (!moved) { break; }
        }

        return Pair(offsetX, offsetY);
    }

    private static bool MoveClearOfReservedArea(
        Footprint footprint,
        ReservedArea area,
        ref double offsetX,
        ref double offsetY) {
        var centerX = footprint.AnchorX + footprint.CenterOffsetX + offsetX;
        var centerY = footprint.AnchorY + footprint.CenterOffsetY + offsetY;
        var left = centerX - footprint.HalfWidth;
        var right = centerX + footprint.HalfWidth;
        var top = centerY - footprint.HalfHeight;
        var bottom = centerY + footprint.HalfHeight;
        // Footprints that only touch an edge are not counted as overlapping.
        if (right <= area.Left || left >= area.Right || bottom <= area.Top || top >= area.Bottom) {
            return false;
        }

        // The shortest step wins; on a tie, vertical moves are preferred.
        var downward = area.Bottom - top;
        // Negative values move up or left, and the other two candidates are positive. For example,
        // top 10 and bottom 30 against an area from 20 to 50 give downward 40 and upward -10.
        var upward = area.Top - bottom;
        var rightward = area.Right - left;
        var leftward = area.Left - right;

        var bestX = 0d;
        var bestY = downward;
        var bestDistance = Math.Abs(downward);
        void Choose(double distance, double candidateX, double candidateY) {
            var magnitude = Math.Abs(distance);
            // A strict comparison keeps the earlier candidate on a tie, so the call order sets the
            // preference.
            if (magnitude >= bestDistance) { return; }

            bestDistance = magnitude;
            bestX = candidateX;
            bestY = candidateY;
        }

        Choose(upward, 0, upward);
        Choose(rightward, rightward, 0);
        Choose(leftward, leftward, 0);

        offsetX += bestX;
        offsetY += bestY;
        return true;
    }

    private static (double X, double Y)[] Pair(double[] x, double[] y) {
        var pairs = new (double X, double Y)[x.Length];
        for (var i = 0; i < x.Length; i++) {
            pairs[i] = (x[i], y[i]);
        }

        return pairs;
    }
}
