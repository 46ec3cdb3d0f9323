/*
 * Fixed size, count and time limits for sending bug reports, and their accepted status.
 */
namespace Elvoro.License.Contracts.Wire;

/// <summary>Fixed transmission limits for the bug-report flow.</summary>
public static class BugReportLimits
{
    public const int SummaryMaximumLength = 4_000;
    public const int ActionMaximumLength = 500;
    public const int SectionMaximumLength = 200;
    public const int MaximumFileCount = 16;
    public const int MetadataMaximumLength = 200;
    public const int FileNameMaximumLength = 128;
    public const int MaximumFileBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 8 MiB total fits four files at the 2 MiB per-file cap, so sixteen files fit only when
    /// smaller.
    /// </summary>
    public const int MaximumTotalFileBytes = 8 * 1024 * 1024;
    public const long MaximumRequestBodyBytes = 10L * 1024 * 1024;
    public const int RecentFileWindowMinutes = 10;
}

public static class BugReportStatusValues
{
    /// <summary>
    /// Aliases LicenseStatusValues.Accepted, so both hold "accepted".
    /// </summary>
    public const string Accepted = LicenseStatusValues.Accepted;
}
