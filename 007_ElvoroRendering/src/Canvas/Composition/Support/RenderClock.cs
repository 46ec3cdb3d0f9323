using System.Diagnostics;

namespace Elvoro.Rendering.Canvas.Composition.Support;

/// <summary>A monotonic clock for cache-relevant timestamps.</summary>
/// <remarks>
/// The recipe/engine split requires renderer-owned time — current time is supplied explicitly to the
/// read-time evaluator, never read ambiently inside the pure core. Engines and recorders use this
/// monotonic clock to stamp publishing transitions, feed the read-time evaluator, and age cache
/// nondeterminism entries. Ticks are <c>Stopwatch.Elapsed.Ticks</c> — 100 nanoseconds — the same unit as
/// <see cref="DateTime.Ticks"/>.
/// </remarks>
public static class RenderClock {
    /// <summary>The monotonic clock's tick rate — 100 nanoseconds, matching <see cref="DateTime.Ticks"/>.</summary>
    public const long TicksPerMillisecond = TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// A single process-wide stopwatch, so every NowTicks value shares one origin and values
    /// compare only with each other.
    /// </summary>
    private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();

    /// <summary>The current monotonic time in ticks. Cached timestamps compare only to each other.</summary>
    public static long NowTicks {
        // Elapsed.Ticks is a TimeSpan in 100 ns units, so one millisecond is 10,000 ticks.
        get { return Stopwatch.Elapsed.Ticks; }
    }

    /// <summary>Converts a millisecond duration to ticks — for publishing durations and reference settle.</summary>
    public static long FromMilliseconds(double milliseconds) {
        // The value is truncated toward zero, so 0.00005 ms becomes 0 ticks and 1.5 ms becomes
        // 15,000.
        return (long)(milliseconds * TicksPerMillisecond);
    }

    /// <summary>Converts ticks to milliseconds — for the spring curve and the calibration grid.</summary>
    public static double ToMilliseconds(long ticks) {
        // Floating-point division keeps fractions, so 15,000 ticks gives 1.5 ms.
        return ticks / (double)TicksPerMillisecond;
    }
}
