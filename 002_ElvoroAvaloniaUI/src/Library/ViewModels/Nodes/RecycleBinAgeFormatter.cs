namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes;

/// <summary>
/// Formats elapsed time for recycle-bin rows. Lower bound: a deletion less than one minute old reads as "Deleted just now" rather than briefly showing "0 minutes ago".
/// </summary>
public static class RecycleBinAgeFormatter
{
    /// <summary>
    /// With MinutesPerHour and HoursPerDay these give whole-unit buckets; each step truncates, so
    /// 119 minutes reads as 1 hour.
    /// </summary>
    private const int SecondsPerMinute = 60;

    private const int MinutesPerHour = 60;

    private const int HoursPerDay = 24;

    public static string FormatAge(DateTimeOffset deletedAtUtc, DateTimeOffset nowUtc)
    {
        // Clamped to zero so a deletion stamped in the future, for example from clock skew, reads
        // as just now rather than a negative age.
        var totalSeconds = Math.Max(0, (nowUtc - deletedAtUtc).TotalSeconds);

        if (totalSeconds < SecondsPerMinute)
        {
            return "Deleted just now";
        }

        // Truncating cast: 90 seconds gives 1 minute and 3599 seconds gives 59 minutes.
        var totalMinutes = (int)(totalSeconds / SecondsPerMinute);

        if (totalMinutes < MinutesPerHour)
        {
            return $"Deleted {totalMinutes} minute{Plural(totalMinutes)} ago";
        }

        var totalHours = totalMinutes / MinutesPerHour;

        if (totalHours < HoursPerDay)
        {
            return $"Deleted {totalHours} hour{Plural(totalHours)} ago";
        }

        // Days is the last unit, so 400 days reads as "Deleted 400 days ago".
        var totalDays = totalHours / HoursPerDay;
        return $"Deleted {totalDays} day{Plural(totalDays)} ago";
    }

    /// <summary>
    /// Appends the entry's origin-folder name to an age string when it has one; bare age otherwise.
    /// </summary>
    public static string WithOrigin(string age, string originName) =>
        string.IsNullOrEmpty(originName) ? age : age + " · from '" + originName + "'";

    /// <summary>
    /// Only exactly one is singular; zero gets "s", though minutes and hours never reach the text
    /// as zero.
    /// </summary>
    private static string Plural(int count) => count == 1 ? string.Empty : "s";
}
