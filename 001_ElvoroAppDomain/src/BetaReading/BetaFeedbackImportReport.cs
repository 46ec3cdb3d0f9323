namespace Elvoro.AppDomain.BetaReading;

/// <summary>
/// One feedback target an import could not place in the current manuscript, with how many responses
/// named it.
/// </summary>
public sealed record BetaFeedbackImportOrphan(
    string TargetReference,
    string Title,
    string StoryPath,
    int ResponseCount);

/// <summary>
/// What an import noticed besides the rows it took: blank and unnamed rows, rejected scores, ignored
/// columns and targets it could not place. Kept with the receipt so the author can see it later.
/// </summary>
public sealed record BetaFeedbackImportReport(
    int ImportedRowCount,
    int BlankRowCount,
    int UnnamedRowCount,
    int RejectedScoreCount,
    int IgnoredColumnCount,
    IReadOnlyList<BetaFeedbackImportOrphan> OrphanTargets)
{
    /// <summary>A report of nothing at all.</summary>
    public static BetaFeedbackImportReport Empty { get; } = new(0, 0, 0, 0, 0, []);

    /// <summary>True when the import skipped, rejected or could not place anything.</summary>
    public bool HasFindings =>
        BlankRowCount > 0
        || UnnamedRowCount > 0
        || RejectedScoreCount > 0
        || IgnoredColumnCount > 0
        || OrphanTargets.Count > 0;

    /// <summary>One plain line per kind of finding, in a fixed order; none when there are no findings.</summary>
    public IReadOnlyList<string> CategoryLines
    {
        get
        {
            var lines = new List<string>();
            if (BlankRowCount > 0)
                lines.Add(Count(BlankRowCount, "blank row", "blank rows") + " skipped");
            if (UnnamedRowCount > 0)
                lines.Add(Count(UnnamedRowCount, "row", "rows") + " without a reader name skipped");
            if (RejectedScoreCount > 0)
                lines.Add(Count(RejectedScoreCount, "score", "scores") + " outside the allowed range rejected");
            if (IgnoredColumnCount > 0)
                lines.Add(Count(IgnoredColumnCount, "unknown column", "unknown columns") + " ignored");
            if (OrphanTargets.Count > 0)
            {
                int responses = OrphanTargets.Sum(orphan => orphan.ResponseCount);
                lines.Add(Count(responses, "response", "responses") + " for "
                    + Count(OrphanTargets.Count, "place", "places") + " no longer in the manuscript");
            }

            return lines;
        }
    }

    /// <summary>
    /// Adds the counts of several reports; orphans naming the same target are merged and their
    /// response counts added.
    /// </summary>
    public static BetaFeedbackImportReport Combine(IReadOnlyList<BetaFeedbackImportReport> reports)
    {
        ArgumentNullException.ThrowIfNull(reports);
        var orphans = new Dictionary<string, BetaFeedbackImportOrphan>(StringComparer.OrdinalIgnoreCase);
        foreach (BetaFeedbackImportOrphan orphan in reports.SelectMany(report => report.OrphanTargets))
        {
            orphans[orphan.TargetReference] = orphans.TryGetValue(orphan.TargetReference, out BetaFeedbackImportOrphan? seen)
                ? seen with { ResponseCount = seen.ResponseCount + orphan.ResponseCount }
                : orphan;
        }

        return new BetaFeedbackImportReport(
            reports.Sum(report => report.ImportedRowCount),
            reports.Sum(report => report.BlankRowCount),
            reports.Sum(report => report.UnnamedRowCount),
            reports.Sum(report => report.RejectedScoreCount),
            reports.Sum(report => report.IgnoredColumnCount),
            orphans.Values.ToList());
    }

    private static string Count(int count, string singular, string plural) =>
        count == 1 ? $"1 {singular}" : $"{count:N0} {plural}";
}
