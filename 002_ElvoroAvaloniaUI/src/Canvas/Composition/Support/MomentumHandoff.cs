using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Canvas.Composition.Support;

/// <summary>
/// Carries the speed of a transition that a new layout interrupts into the spring that replaces
/// it, so a moving item keeps moving instead of starting again from rest.
/// </summary>
internal static class MomentumHandoff
{
    /// <summary>Time step the velocity is sampled over: one millisecond in render-clock ticks.</summary>
    private const long SampleTicks = TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// The velocity (world units per second) of the centre of <paramref name="id"/>'s recipe at
    /// <paramref name="nowTicks"/>; zero when the mirror holds no recipe for it.
    /// </summary>
    public static (double X, double Y) VelocityVectorFromMirror(RecipeMirror mirror, Guid id, long nowTicks)
    {
        if (!mirror.Contains(id))
            return (0d, 0d);

        var now = mirror.Resolve(id, default, nowTicks);
        var before = mirror.Resolve(id, default, nowTicks - SampleTicks);
        var seconds = SampleTicks / (double)TimeSpan.TicksPerSecond;
        return ((CenterX(now) - CenterX(before)) / seconds, (CenterY(now) - CenterY(before)) / seconds);
    }

    /// <summary>
    /// The part of <paramref name="velocity"/> along the centre line from <paramref name="from"/> to
    /// <paramref name="to"/> (world units per second); zero when the centres coincide.
    /// </summary>
    public static double ProjectAlongDelta((double X, double Y) velocity, Rect from, Rect to)
    {
        var dx = CenterX(to) - CenterX(from);
        var dy = CenterY(to) - CenterY(from);
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        if (length <= 0)
            return 0d;
        return ((velocity.X * dx) + (velocity.Y * dy)) / length;
    }

    private static double CenterX(Rect rect) => (rect.Left + rect.Right) / 2.0;

    private static double CenterY(Rect rect) => (rect.Top + rect.Bottom) / 2.0;
}
