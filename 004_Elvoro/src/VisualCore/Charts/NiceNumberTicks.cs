/*
 * Chooses axis ticks. Compute picks a step of 1, 2, 5 or 10 times a power of ten and widens min
 * and max out to multiples of that step. Values then lists the Count + 1 evenly spaced positions
 * from NiceMin to NiceMax.
 */
namespace Elvoro.VisualCore.Charts;

public static class NiceNumberTicks
{
    public const double SmallestIntegerStep = 1.0;

    public static TickResult Compute(
        double min,
        double max,
        int targetTickCount,
        bool integerUnits = false)
    {
        if (targetTickCount < 1)
            throw new ArgumentOutOfRangeException(
                nameof(targetTickCount),
                targetTickCount,
                "Target tick count must be at least 1.");

        if (max < min)
            throw new ArgumentException("max must be greater than or equal to min.", nameof(max));

        var range = max - min;
        // A zero range is widened by the power of ten of min, or by 1 when min is 0. For example,
        // min = max = 350 becomes 350..450.
        if (range <= 0.0)
        {
            var magnitude = min == 0.0
                ? 1.0
                : Math.Pow(10.0, Math.Floor(Math.Log10(Math.Abs(min))));
            max = min + magnitude;
            range = magnitude;
        }

        var step = NiceStep(range / targetTickCount);
        if (integerUnits)
            step = Math.Max(step, SmallestIntegerStep);

        var niceMin = Math.Floor(min / step) * step;
        var niceMax = Math.Ceiling(max / step) * step;
        // For example, 0..87 with 5 target ticks gives a rough step of 17.4, which becomes 20. The
        // bounds are then 0..100 with a count of 5. Rounding absorbs floating-point error in the
        // division.
        var count = (int)Math.Round((niceMax - niceMin) / step);
        return new TickResult(niceMin, niceMax, step, count);
    }

    private static double NiceStep(double roughStep)
    {
        if (roughStep <= 0.0)
            return 1.0;

        var exponent = Math.Floor(Math.Log10(roughStep));
        var power = Math.Pow(10.0, exponent);
        var mantissa = roughStep / power;

        double niceMantissa;
        // The mantissa rounds up to the next of 1, 2, 5 or 10, so the step is never smaller than
        // the rough step, e.g. 1.74 becomes 2.
        if (mantissa <= 1.0)
            niceMantissa = 1.0;
        else if (mantissa <= 2.0)
            niceMantissa = 2.0;
        else if (mantissa <= 5.0)
            niceMantissa = 5.0;
        else
            niceMantissa = 10.0;

        return niceMantissa * power;
    }

    public readonly record struct TickResult(
        double NiceMin,
        double NiceMax,
        double Step,
        int Count)
    {
        public IReadOnlyList<double> Values()
        {
            var values = new double[Count + 1];
            for (var i = 0; i <= Count; i++)
                values[i] = NiceMin + i * Step;
            return values;
        }
    }
}
