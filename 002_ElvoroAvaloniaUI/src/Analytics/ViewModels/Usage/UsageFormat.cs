namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// Shared text formatting for usage figures.
/// </summary>
internal static class UsageFormat
{
    /// <summary>
    /// Formats a duration as hours and minutes; under a minute reads <c>0m</c> when floored, <c>&lt;1m</c> otherwise.
    /// </summary>
    public static string Duration(int seconds, bool floorUnderMinute)
    {
        // Any value under 60, including zero or negative seconds, takes this branch.
        if (seconds < 60)
            return floorUnderMinute ? "0m" : "<1m";

        int hours = seconds / 3600;
        // Minutes are the remainder after whole hours, truncated: 3725 seconds gives 1h 2m, 7200
        // gives 2h, and 150 gives 2m.
        int minutes = seconds % 3600 / 60;
        if (hours == 0)
            return $"{minutes}m";
        return minutes != 0 ? $"{hours}h {minutes}m" : $"{hours}h";
    }
}
