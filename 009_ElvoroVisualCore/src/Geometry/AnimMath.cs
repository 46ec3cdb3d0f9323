namespace Elvoro.VisualCore.Geometry;

/// <summary>
/// Shared animation helpers: easing, linear interpolation, and Rect scaling.
/// </summary>
public static class AnimMath
{
    private const int BezierSolverMaxIterations = 10;
    private const double BezierSolverTolerance = 1e-8;

    /// <summary>Cubic ease-out: decelerates to a stop.</summary>
    public static double EaseOutCubic(double t) => 1.0 - Math.Pow(1.0 - t, 3.0);

    /// <summary>Cubic ease-in-out: accelerates and decelerates symmetrically.</summary>
    public static double EaseInOutCubic(double t) =>
        t < 0.5 ? 4.0 * t * t * t : 1.0 - Math.Pow(-2.0 * t + 2.0, 3.0) / 2.0;

    /// <summary>Lerp between two <see cref="Rect"/> values using integer rounding.</summary>
    public static Rect Lerp(Rect from, Rect to, double t)
    {
        var left = LerpInt(from.Left, to.Left, t);
        var top = LerpInt(from.Top, to.Top, t);
        var right = LerpInt(from.Right, to.Right, t);
        var bottom = LerpInt(from.Bottom, to.Bottom, t);
        // Each edge is rounded on its own, so rounding could cross the edges; the clamp keeps the
        // extent non-negative.
        if (right < left) right = left;
        if (bottom < top) bottom = top;
        return new Rect(left, top, right, bottom);
    }

    /// <summary>
    /// Scales a rectangle about its center by a positive factor, with integer edge rounding that
    /// guarantees at least a 1-pixel extent along each axis.
    /// </summary>
    public static Rect ScaleFromCenter(Rect rect, double factor)
    {
        var originalSumX = rect.Left + rect.Right;
        var originalSumY = rect.Top + rect.Bottom;
        var halfWidth = (rect.Width / 2.0) * factor;
        var halfHeight = (rect.Height / 2.0) * factor;

        var left = (int)Math.Round(originalSumX / 2.0 - halfWidth);
        // Taking right as the sum minus left keeps left + right, and so the center, exactly. For
        // example, 0..10 at factor 0.5 gives left = Round(2.5) = 2 (round-half-even) and right =
        // 8.
        var right = originalSumX - left;
        var top = (int)Math.Round(originalSumY / 2.0 - halfHeight);
        var bottom = originalSumY - top;

        // When the scaled extent rounds to nothing, fall back to the smallest extent around the
        // same center. A sum of 10 gives 4..6 and a sum of 11 gives 5..6, so the width is always
        // at least 1.
        if (right <= left)
        {
            left = (int)Math.Floor((originalSumX - 1) / 2.0);
            right = originalSumX - left;
        }

        if (bottom <= top)
        {
            top = (int)Math.Floor((originalSumY - 1) / 2.0);
            bottom = originalSumY - top;
        }

        return new Rect(left, top, right, bottom);
    }

    private static int LerpInt(int a, int b, double t) =>
        (int)Math.Round(a + (b - a) * t);

    public static double LerpDouble(double a, double b, double t) => a + (b - a) * t;

    /// <summary>Lerp a single byte channel using integer rounding.</summary>
    public static byte LerpByte(byte a, byte b, double t) =>
        (byte)Math.Round(a + (b - a) * t);

    /// <summary>
    /// Evaluates a CSS-style cubic-bezier easing function at normalized progress t.
    /// Control points p0 = (0, 0) and p3 = (1, 1) are fixed.
    /// p1 = (x1, y1) and p2 = (x2, y2) are the two control points.
    /// Uses Newton-Raphson to solve for the parameter p such that bezierX(p) ≈ t,
    /// then returns bezierY(p) as eased progress.
    /// Safe against zero derivative (convergence break).
    /// </summary>
    public static double CubicBezierY(double t, double x1, double y1, double x2, double y2)
    {
        var p = SolveBezierParameter(t, x1, x2);
        var oneMinusP = 1.0 - p;
        // Bezier Y with y0 = 0 and y3 = 1, so the last term is just p cubed.
        return 3.0 * oneMinusP * oneMinusP * p * y1
             + 3.0 * oneMinusP * p * p * y2
             + p * p * p;
    }

    private static double SolveBezierParameter(double x, double x1, double x2, int iterations = BezierSolverMaxIterations)
    {
        // t is the starting guess. It is close for near-linear curves.
        var p = x;
        for (var i = 0; i < iterations; i++)
        {
            var oneMinusP = 1.0 - p;
            var bx = 3.0 * oneMinusP * oneMinusP * p * x1
                   + 3.0 * oneMinusP * p * p * x2
                   + p * p * p;
            var bxDerivative = 3.0 * oneMinusP * oneMinusP * x1
                             + 6.0 * oneMinusP * p * (x2 - x1)
                             + 3.0 * p * p * (1.0 - x2);
            // A flat slope would make the Newton step blow up, so the current estimate is returned
            // instead.
            if (Math.Abs(bxDerivative) < BezierSolverTolerance) break;
            p -= (bx - x) / bxDerivative;
            // Keeps the parameter inside the curve's domain when a step overshoots.
            p = Math.Clamp(p, 0.0, 1.0);
        }
        return p;
    }
}
