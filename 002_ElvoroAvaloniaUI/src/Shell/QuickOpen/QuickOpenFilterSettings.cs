/*
 * Converts a saved list of filter names to a combined QuickOpenFilter flag value and back, keeping
 * only single-bit members other than None and All.
 */
namespace Elvoro.AvaloniaUI.Shell.QuickOpen;

// Filters are stored by name. Unknown old values are ignored.
public static class QuickOpenFilterSettings
{
    public static QuickOpenFilter Normalize(IEnumerable<string>? stored)
    {
        if (stored == null)
        {
            return QuickOpenFilter.All;
        }

        // Materialized once so the empty check and the loop share one enumeration.
        var names = stored.ToList();
        if (names.Count == 0)
        {
            return QuickOpenFilter.All;
        }

        var filters = QuickOpenFilter.None;
        foreach (var name in names)
        {
            if (Enum.TryParse<QuickOpenFilter>(name, true, out var parsed)
                && parsed != QuickOpenFilter.None && parsed != QuickOpenFilter.All && IsSingle(parsed))
            {
                filters |= parsed;
            }
        }

        // If no name parses to a usable flag, for example only unknown names, the result falls
        // back to All.
        return filters != QuickOpenFilter.None ? filters : QuickOpenFilter.All;
    }

    public static List<string> ToStored(QuickOpenFilter filters) =>
        Enum.GetValues<QuickOpenFilter>()
            .Where(value => value is not (QuickOpenFilter.None or QuickOpenFilter.All) && IsSingle(value) && filters.HasFlag(value))
            .Select(value => value.ToString())
            .ToList();

    /// <summary>
    /// Clearing the lowest set bit leaves zero only for one bit: 4 &amp; 3 is 0, but 6 &amp; 5 is
    /// 4; zero also passes, hence the explicit None checks.
    /// </summary>
    private static bool IsSingle(QuickOpenFilter value) => (value & (value - 1)) == 0;
}
