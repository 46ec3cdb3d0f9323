using Rect = Elvoro.VisualCore.Geometry.Rect;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// The damped spring μ — a pure function of elapsed time, the chain's initial speed, and the two
/// endpoints, so like the bézier it is independent of frame rate and render order. It eases the whole rect in
/// one shape rather than per edge, so a chase out of an already-moving rect rides that speed and the born and
/// cut ends both settle at rest — the bézier eases any non-zero boundary speed into zero at each end.
/// </summary>
/// <remarks>
/// The spring sits outside the bézier family: it is damped at a fixed ratio and reference rate, and carries no
/// authored curve dimension or duration coupling. μ runs from <c>0</c> at the start toward <c>1</c>; once the
/// residual amplitude falls under <see cref="SettleResidualPixels"/> the recipe records that instant as its
/// settled duration (<see cref="EffectiveDurationTicks"/>), after which the owner re-reads the committed fact.
/// </remarks>
internal static class SpringMath {
    /// <summary>The damping ratio μ runs at.</summary>
    private const double DampingRatio = 0.8;

    /// <summary>The reference settle time the spring is tuned to — it settles in this, independent of the chain's speed.</summary>
    private const double ReferenceSettleMilliseconds = 300.0;

    /// <summary>
    /// The settle boundary: a spring otherwise approaches its target forever, so a deadline-settled
    /// recipe stops being evaluated once its residual amplitude falls under half a pixel (the spring analogue
    /// of bézier's deadline).
    /// </summary>
    internal const double SettleResidualPixels = 0.5;

    /// <summary>Horizontal centre of <paramref name="rect"/> — the distance every spring speed and amplitude is measured on.</summary>
    public static double CenterX(Rect rect) {
        // The midpoint is computed in double, so odd integer spans keep their half.
        return (rect.Left + rect.Right) / 2.0;
    }

    /// <summary>Vertical centre of <paramref name="rect"/>.</summary>
    public static double CenterY(Rect rect) {
        return (rect.Top + rect.Bottom) / 2.0;
    }

    /// <summary>
    /// The distance μ runs over, from <paramref name="from"/>'s centre to <paramref name="to"/>'s — the
    /// spring's amplitude, against which a chained spring's retained speed is normalised.
    /// </summary>
    public static double CenterDistance(Rect from, Rect to) {
        double dx = CenterX(to) - CenterX(from);
        double dy = CenterY(to) - CenterY(from);
        // Euclidean distance in world units, so a (0,0) to (3,4) centre shift gives 5.
        return System.Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// μ at <paramref name="elapsedSeconds"/>: <c>1 + e^(−ζ·ω₀·t)·(−cos(ωd·t) + b·sin(ωd·t))</c> with
    /// <c>b = (v0/A − ζ·ω₀)/ωd</c> for amplitude <c>A</c> and initial speed <c>v0</c>, which starts at
    /// <c>0</c> and settles toward <c>1</c>.
    /// </summary>
    public static double Progress(double elapsedSeconds, double initialVelocityPxPerSecond, Rect from, Rect to) {
        double amplitude = CenterDistance(from, to);
        // Rects with coincident centres have no motion to spring; progress is complete at once,
        // and this also avoids dividing by zero.
        if (amplitude <= 0)
            return 1;
        // Negative elapsed time is clamped to 0, where μ equals 1 + (−1) = 0.
        double t = System.Math.Max(0, elapsedSeconds);
        double zeta = DampingRatio;
        double omega0 = NaturalFrequency();
        // ζ = 0.8 is underdamped, so ωd = ω0·0.6 and the square root is always real.
        double omegaD = omega0 * System.Math.Sqrt(1 - zeta * zeta);
        // The velocity is normalised by the amplitude, so b is measured in fractions of the travel
        // per second.
        double b = (initialVelocityPxPerSecond / amplitude + zeta * omega0 * -1) / omegaD;
        double exponential = System.Math.Exp(-zeta * omega0 * t);
        double displacement = exponential * (-1 * System.Math.Cos(omegaD * t) + b * System.Math.Sin(omegaD * t));
        // At t = 0 this gives 0; as t grows the exponential decays and μ goes to 1, with overshoot
        // possible.
        return 1 + displacement;
    }

    /// <summary>
    /// The expressly derived settle time: the residual <c>sqrt(1 + b²)·exp(−ζ·ω₀·t)</c> falls under
    /// <see cref="SettleResidualPixels"/> at
    /// <c>t = ln(sqrt(1 + b²) ÷ (SettleResidualPixels ÷ A)) ÷ (ζ·ω₀)</c>. At or below half a pixel of
    /// amplitude, or when the residual already starts under the threshold, the settle time is zero.
    /// </summary>
    public static long EffectiveDurationTicks(double initialVelocityPxPerSecond, Rect from, Rect to) {
        double amplitude = CenterDistance(from, to);
        // The threshold is in centre-distance units, so a 0.4-unit move settles at once.
        if (amplitude <= SettleResidualPixels)
            return 0;
        double zeta = DampingRatio;
        double omega0 = NaturalFrequency();
        double omegaD = omega0 * System.Math.Sqrt(1 - zeta * zeta);
        double b = (initialVelocityPxPerSecond / amplitude + zeta * omega0 * -1) / omegaD;
        // This is the envelope of the oscillating term; it always bounds the displacement from
        // above.
        double amplitudeFactor = System.Math.Sqrt(1 + b * b);
        double threshold = SettleResidualPixels / amplitude;
        // With v0 = 0: ω0 ≈ 20.83, b = −ζω0/ωd ≈ −1.333, the factor is 1.667, and for A = 100 the
        // threshold is 0.005, so t = ln(333.3) / 16.67 ≈ 0.348 s.
        return amplitudeFactor <= threshold
            ? 0
            : (long)System.Math.Ceiling(System.Math.Log(amplitudeFactor / threshold) / (zeta * omega0) * TimeSpan.TicksPerSecond);
    }

    /// <summary>
    /// ω0 = 5 / (ζ·T), so ζ·ω0·T = 5 and the envelope falls to e^−5 ≈ 0.0067 at T = 0.3 s; ω0 ≈
    /// 20.83 rad/s.
    /// </summary>
    private static double NaturalFrequency() {
        double referenceSeconds = ReferenceSettleMilliseconds / 1000.0;
        return 5.0 / (DampingRatio * referenceSeconds);
    }
}
