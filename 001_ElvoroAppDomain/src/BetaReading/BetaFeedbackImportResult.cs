namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// What a reader's sheet or reviewed package yielded: the entries it imported and the counts of
/// what it skipped, rejected or could not place.
/// </summary>
public sealed record BetaFeedbackImportResult(
    IReadOnlyList<BetaFeedbackEntry> Imported,
    IReadOnlyList<string> Warnings,
    int BlankRowCount,
    int UnnamedRowCount,
    int RejectedScoreCount,
    int UnsupportedTargetCount,
    IReadOnlyList<BetaFeedbackImportOrphan> OrphanTargets,
    int IgnoredColumnCount)
{
    /// <summary>The report kept with the receipt of this import.</summary>
    public BetaFeedbackImportReport ToReport() => new(
        Imported.Count,
        BlankRowCount,
        UnnamedRowCount,
        RejectedScoreCount,
        IgnoredColumnCount,
        OrphanTargets);
}
