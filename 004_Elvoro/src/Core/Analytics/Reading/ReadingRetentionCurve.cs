namespace Elvoro.Core.Analytics.Reading;

/// <summary>
/// The retention curve of one elvoro, assembled by <see cref="IReadingAnalytics"/> from
/// the pure <see cref="ReadingRetentionCalculator"/> over every reading's classified marks.
/// </summary>
/// <remarks>
/// <para>
/// <b>What the points mean.</b> One point per position (0..maxPosition): the fraction of
/// readers still reading at that position, of every reader who began at the start line. It
/// is monotone non-increasing going down the curve — a reader who leaves never returns.
/// </para>
/// <para>
/// <b>Finished is separate.</b> Finishing is deliberately <i>not</i> the bottom of the
/// curve. A reader who clicks the line its content ends at — a Summary — is walking off
/// the end, and Finished has always been the healthy way out. Counting its reader as gone
/// would read a elvoro that ends well as a retention failure. So the curve plateaus at
/// every position where nobody left, no matter who finished after them. Finished is
/// carried as its own count.
/// </para>
/// <para>
/// <b>The drops.</b> <see cref="Drops"/> is the curve's steepest shares, worst first: where
/// the most readers chose not to continue. This tier reports the mathematics only.
/// </para>
/// <para>
/// <b>Nothing to show is not 100%.</b> With no reader who began there is no rate at all
/// (<see cref="HasReaders"/> is false, <see cref="Points"/> is empty): returning a flat 100%
/// would argue a figure that was never measured.
/// </para>
/// </remarks>
public sealed record ReadingRetentionCurve(
    IReadOnlyList<ReadingRetentionPoint> Points,
    int TotalReaderCount,
    int FinishedReaderCount,
    IReadOnlyList<ReadingRetentionDrop> Drops)
{
    /// <summary>
    /// The curve of a elvoro nobody has opened yet: no points, nobody to count, nothing
    /// to be the worst drop.
    /// </summary>
    public static ReadingRetentionCurve Empty { get; } = new(
        Points: [],
        TotalReaderCount: 0,
        FinishedReaderCount: 0,
        Drops: []);

    /// <summary>True when at least one reader began at the start line.</summary>
    public bool HasReaders => TotalReaderCount > 0;

    /// <summary>
    /// The single steepest fall on the whole curve — where the most readers chose not to
    /// continue, and the line most worth looking at. Null when the curve has no drops
    /// (everyone stayed together, or nobody has read).
    /// </summary>
    public ReadingRetentionDrop? WorstDrop =>
        Drops.Count > 0 ? Drops[0] : null;
}
