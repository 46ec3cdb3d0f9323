/*
 * Finds where a connector's straight line meets a node's rounded-rectangle outline, and can then
 * pull that point back along the connector. TryIntersectRoundedRectangle treats the ray as origin
 * + t·(through − origin). It tests the four shortened straight sides and, when the radius is
 * non-negligible, the four quarter-circle corners. Every candidate goes through one local filter
 * that keeps the smallest non-negative t. RetreatToward moves a point a fixed world distance
 * toward another point. The two methods share no state and can be chained by passing the first's
 * boundary point to the second.
 */
using System.Runtime.CompilerServices;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Pure hit-boundary geometry for arrows which terminate on a rendered node surface.
/// </summary>
public static class GraphConnectorGeometry
{
    /// <summary>
    /// One tolerance serves three roles: a floor for the squared ray length, a slack on the ray
    /// parameter t, and a slack on coordinate range checks.
    /// </summary>
    private const double IntersectionEpsilon = 1e-09;

    /// <summary>
    /// Produces the exact rounded-rectangle shape boundary in the direction of a fixed ray.
    /// </summary>
    /// <param name="bounds">The world-space layout rectangle</param>
    /// <param name="cornerRadius">The corner radius, clamped to half the smaller side</param>
    /// <param name="rayOrigin">The fixed origin of the ray through the opposite connector endpoint</param>
    /// <param name="rayThrough">A second point on the ray</param>
    /// <param name="boundaryPoint">The first shape boundary along the forward ray</param>
    /// <returns>True when the ray reaches the shape boundary</returns>
    public static bool TryIntersectRoundedRectangle(
        RectD bounds,
        double cornerRadius,
        PointD rayOrigin,
        PointD rayThrough,
        out PointD boundaryPoint)
    {
        // The direction is not normalised, so t is measured in multiples of this vector: t = 1
        // lands on rayThrough, not one world unit away.
        var directionX = rayThrough.X - rayOrigin.X;
        var directionY = rayThrough.Y - rayOrigin.Y;
        var directionLengthSquared = (directionX * directionX) + (directionY * directionY);

        // Coincident or near-coincident points give no direction, so the method reports failure
        // and hands back the origin.
        if (directionLengthSquared <= IntersectionEpsilon)
        {
            boundaryPoint = rayOrigin;
            return false;
        }

        // An oversized radius becomes a pill shape; for a 100 by 50 rectangle, a radius of 40 is
        // cut to 25.
        var radius = Math.Clamp(
            cornerRadius,
            0,
            Math.Min(bounds.Width, bounds.Height) / 2);

        // Infinity means nothing has been accepted yet, and the return value tests for it.
        var nearestDistance = double.PositiveInfinity;
        var boundaryResult = rayOrigin;

        // Each straight side is trimmed by the radius at both ends so it meets the arcs without
        // overlap; with a zero radius the sides span the full rectangle.
        TestVerticalLine(
            bounds.X,
            bounds.Y + radius,
            bounds.Bottom - radius);
        TestVerticalLine(
            bounds.Right,
            bounds.Y + radius,
            bounds.Bottom - radius);
        TestHorizontalLine(bounds.Y, bounds.X + radius, bounds.Right - radius);
        TestHorizontalLine(bounds.Bottom, bounds.X + radius, bounds.Right - radius);

        // For a square-cornered rectangle the trimmed sides already close the outline, so the arc
        // solves are skipped.
        if (radius > IntersectionEpsilon)
        {
            TestCornerArc(bounds.X + radius, bounds.Y + radius, -1, -1);
            TestCornerArc(bounds.Right - radius, bounds.Y + radius, 1, -1);
            TestCornerArc(
                bounds.Right - radius,
                bounds.Bottom - radius,
                1,
                1);
            TestCornerArc(
                bounds.X + radius,
                bounds.Bottom - radius,
                -1,
                1);
        }

        boundaryPoint = boundaryResult;
        // Example: bounds (0,0,100,50), radius 10, ray from (−50,25) through (50,25). The left
        // side gives t = 0.5 at (0,25), the right side t = 1.5, the horizontal sides are skipped
        // and the arcs have negative discriminants, so (0,25) is returned with true.
        return !double.IsPositiveInfinity(nearestDistance);

        void OfferIntersection(double distance, double x, double y)
        {
            // Hits behind the origin are dropped, and ties keep the earlier candidate; an origin
            // inside the shape therefore yields the exit point.
            if (distance < -IntersectionEpsilon || distance >= nearestDistance)
            {
                return;
            }

            // A hit just behind the origin, within tolerance, counts as t = 0 so that later
            // candidates compare against a non-negative best.
            nearestDistance = Math.Max(0, distance);
            boundaryResult = new PointD(x, y);
        }

        void TestVerticalLine(
            double x,
            double minimumY,
            double maximumY)
        {
            if (Math.Abs(directionX) <= IntersectionEpsilon)
            {
                return;
            }

            // A ray parallel to this side is rejected above, which keeps this division finite.
            var distance = (x - rayOrigin.X) / directionX;
            var y = rayOrigin.Y + (distance * directionY);

            if (y >= minimumY - IntersectionEpsilon &&
                y <= maximumY + IntersectionEpsilon)
            {
                OfferIntersection(distance, x, y);
            }
        }

        void TestHorizontalLine(
            double y,
            double minimumX,
            double maximumX)
        {
            if (Math.Abs(directionY) <= IntersectionEpsilon)
            {
                return;
            }

            var distance = (y - rayOrigin.Y) / directionY;
            var x = rayOrigin.X + (distance * directionX);

            if (x >= minimumX - IntersectionEpsilon &&
                x <= maximumX + IntersectionEpsilon)
            {
                OfferIntersection(distance, x, y);
            }
        }

        void TestCornerArc(
            double centerX,
            double centerY,
            int horizontalSign,
            int verticalSign)
        {
            var offsetX = rayOrigin.X - centerX;
            var offsetY = rayOrigin.Y - centerY;
            // Substituting the ray into the circle equation gives directionLengthSquared·t² +
            // linearTerm·t + constantTerm = 0.
            var linearTerm = 2 * ((offsetX * directionX) + (offsetY * directionY));
            var constantTerm =
                (offsetX * offsetX) + (offsetY * offsetY) - (radius * radius);
            var discriminant =
                (linearTerm * linearTerm) -
                (4 * directionLengthSquared * constantTerm);

            // A slightly negative discriminant is treated as a tangent touch (root 0) rather than
            // a miss.
            if (discriminant < -IntersectionEpsilon)
            {
                return;
            }

            var root = Math.Sqrt(Math.Max(0, discriminant));
            var denominator = 2 * directionLengthSquared;

            // Both roots are tried because the nearer one can lie behind the origin or on the
            // circle's unused three quarters.
            TestCandidate((-linearTerm - root) / denominator, centerX, centerY, horizontalSign, verticalSign);
            TestCandidate((-linearTerm + root) / denominator, centerX, centerY, horizontalSign, verticalSign);
        }

        void TestCandidate(
            double distance,
            double centerX,
            double centerY,
            int horizontalSign,
            int verticalSign)
        {
            var x = rayOrigin.X + (distance * directionX);
            var y = rayOrigin.Y + (distance * directionY);

            // Keep only the corner's own quarter circle.
            if ((x - centerX) * horizontalSign < -IntersectionEpsilon ||
                (y - centerY) * verticalSign < -IntersectionEpsilon)
            {
                return;
            }

            OfferIntersection(distance, x, y);
        }
    }

    /// <summary>
    /// Retracts a selected boundary point along an opposite endpoint direction.
    /// </summary>
    public static PointD RetreatToward(
        PointD boundaryPoint,
        PointD approachPoint,
        double clearance)
    {
        // A zero or negative clearance leaves the point unmoved.
        if (clearance <= 0)
        {
            return boundaryPoint;
        }

        // The direction points from the boundary toward the approach point, so the result moves
        // outward along the connector.
        var directionX = approachPoint.X - boundaryPoint.X;
        var directionY = approachPoint.Y - boundaryPoint.Y;
        var directionLength = Math.Sqrt(
            (directionX * directionX) + (directionY * directionY));

        if (directionLength <= IntersectionEpsilon)
        {
            return boundaryPoint;
        }

        // Example: boundary (0,0), approach (3,4), clearance 2; the unit direction is (0.6,0.8),
        // so the result is (1.2,1.6).
        return new PointD(
            boundaryPoint.X + (directionX / directionLength * clearance),
            boundaryPoint.Y + (directionY / directionLength * clearance));
    }
}
