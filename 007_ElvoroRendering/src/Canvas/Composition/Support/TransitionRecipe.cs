using System;
using Elvoro.Rendering.Workspace.Core;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>
/// A renderer-published transition recipe. The engine supplies only publishing-time
/// inputs — identity, endpoint rects, endpoint opacities, a curve kind, and a start tick — and
/// records the resolved <see cref="DurationTicks"/> as a scalar, so
/// <see cref="Evaluate"/> is a pure arithmetic function over plain data: no engine object
/// reference, no backend animation object, no lifecycle callback, no current-time read.
/// </summary>
public sealed record TransitionRecipe(
    Guid Id,
    Rect From,
    Rect To,
    double FromOpacity,
    double ToOpacity,
    CurveKind Curve,
    long StartTicks,
    long DurationTicks,
    double InitialVelocity) {
    /// <summary>
    /// The recipe a model publish records. Bézier transitions record the supplied
    /// <paramref name="durationTicks"/>; a <see cref="CurveKind.Spring"/> chase records the settle time
    /// derived from its rects and <paramref name="initialVelocity"/> (the spring's retained chain speed
    /// along the mover's centre line, px/s), ignoring the supplied duration. A fade starts from zero opacity.
    /// </summary>
    public static TransitionRecipe Create(Guid id, Rect from, Rect to, bool fade, long startTicks,
        long durationTicks, CurveKind curve = CurveKind.Cubic, double initialVelocity = 0) {
        // A spring ignores the supplied duration; its recorded duration is the derived settle,
        // which is 0 for a move of half a unit or less.
        long recordedDurationTicks = curve == CurveKind.Spring
            ? SpringMath.EffectiveDurationTicks(initialVelocity, from, to)
            : durationTicks;
        // A fade runs opacity from 0 to 1, otherwise it stays at 1; the destination opacity is
        // always 1.
        return new TransitionRecipe(id, from, to, fade ? 0.0 : 1.0, 1.0, curve, startTicks, recordedDurationTicks,
            initialVelocity);
    }

    /// <summary>
    /// Evaluates a recipe at <paramref name="nowTicks"/> — a pure function. Bézier curves are a read-time
    /// pure function of wall time; the spring curve takes the chase absolutely (amplitude from the two rects)
    /// from the recorded endpoints, the inherited speed, and the renderer's reference settle. A bézier at its
    /// deadline lands exactly on the recipe's endpoints; a spring at its derived settle lies within half a
    /// pixel of them.
    /// </summary>
    public static VisualState Evaluate(TransitionRecipe recipe, long nowTicks) {
        // A spring takes its position from physical time, not from the clamped progress ratio.
        if (recipe.Curve == CurveKind.Spring) {
            return evaluateSpring(recipe, nowTicks);
        }

        // Progress is clamped to [0, 1], so a bézier lands exactly on To at and after its
        // deadline.
        double progress = Ease(recipe.Curve, Progress(recipe, nowTicks));
        Rect rect = AnimMath.Lerp(recipe.From, recipe.To, progress);
        double opacity = AnimMath.LerpDouble(recipe.FromOpacity, recipe.ToOpacity, progress);
        return new VisualState(rect, opacity);
    }

    /// <summary>
    /// Whether a read-time-evaluated caller still needs the renderer's redraw gate open at
    /// <paramref name="nowTicks"/>, given the (possibly engine-dilated) wall time the evaluator was
    /// fed. True while the recipe is still in flight: progress under 100% of the recorded duration,
    /// which for the spring chase is its derived settle.
    /// </summary>
    public static bool IsActive(TransitionRecipe recipe, long nowTicks) {
        // A zero or negative duration is never active, so a spring that needs no settle is done at
        // once.
        return Progress(recipe, nowTicks) < 1.0;
    }

    private static VisualState evaluateSpring(TransitionRecipe recipe, long nowTicks) {
        double progress = SpringMath.Progress(elapsedSeconds(recipe, nowTicks), recipe.InitialVelocity, recipe.From, recipe.To);
        Rect rect = AnimMath.Lerp(recipe.From, recipe.To, progress);

        // The spring's opacity still follows linear time progress over the settle duration, not μ,
        // so it never overshoots.
        double opacity = AnimMath.LerpDouble(recipe.FromOpacity, recipe.ToOpacity, Progress(recipe, nowTicks));
        return new VisualState(rect, opacity);
    }

    private static double elapsedSeconds(TransitionRecipe recipe, long nowTicks) {
        long elapsedTicks = nowTicks - recipe.StartTicks;
        // Times before the start clamp to 0 seconds, which is the From state.
        return elapsedTicks > 0 ? elapsedTicks / (double)TimeSpan.TicksPerSecond : 0.0;
    }

    private static double Progress(TransitionRecipe recipe, long nowTicks) {
        // This also avoids dividing by zero; a zero-length transition is already complete.
        if (recipe.DurationTicks <= 0) {
            return 1.0;
        }

        // A negative elapsed time clamps to 0, so a recipe read before its start shows From.
        return Math.Clamp((nowTicks - recipe.StartTicks) / (double)recipe.DurationTicks, 0.0, 1.0);
    }

    private static double Ease(CurveKind curve, double t) {
        return curve switch {
            CurveKind.Linear => t,
            CurveKind.Cubic => AnimMath.EaseOutCubic(t),
            CurveKind.EaseInOutCubic => AnimMath.EaseInOutCubic(t),
            // A spring has no t → progress shaping — its chase direction is fixed absolutely
            // at the evaluator (evaluateSpring), so the ease is the identity.
            _ => t,
        };
    }
}
