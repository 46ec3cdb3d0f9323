namespace Elvoro.Core.Analytics.Reading;

/// <summary>
/// One participant's engagement evidence at one position of the walked order. A
/// participant may answer several questions on a group page or read several stacked
/// content blocks, so reads arrive as any number per participant per position.
/// </summary>
public readonly record struct ReaderPositionRead(
    int PositionIndex,
    string ReaderKey,
    bool HasResponse = true,
    int? TimeSeconds = null,
    bool HasAnsweredQuestion = false)
{
    /// <summary>
    /// Dwell time is not evidence here. A read with only time counts only through the share-of-mean
    /// test in the calculator.
    /// </summary>
    public bool HasEvidence => HasResponse || HasAnsweredQuestion;
}

/// <summary>
/// Marginal-retention cutoffs: they grade what fraction of the readers who reached
/// one position also reached the next.
/// </summary>
public static class ReadingRetentionThresholds
{
    /// Marginal retention at or above this is a steady transition.
    public const double SteadyMarginalFloor = 0.95;

    /// Marginal retention at or above this, but below steady, is a slight drop.
    public const double SlightMarginalFloor = 0.9;

    /// Marginal retention at or above this, but below slight, is a notable drop;
    /// anything lower is severe.
    public const double NotableMarginalFloor = 0.8;

    /// A reader without a response at a position still counts as engaged there when
    /// their time at that position is at least this share of the mean time of the
    /// timed participants there.
    public const double ReadTimeShareOfAverage = 0.5;

    /// <summary>
    /// Each floor is inclusive. Exactly 0.9 grades Slight and exactly 0.8 grades Notable, so each
    /// comparison must stay &gt;= and run from the highest floor down.
    /// </summary>
    public static ReadingRetentionBand Band(double marginalRetention) =>
        marginalRetention >= SteadyMarginalFloor ? ReadingRetentionBand.Steady
        : marginalRetention >= SlightMarginalFloor ? ReadingRetentionBand.Slight
        : marginalRetention >= NotableMarginalFloor ? ReadingRetentionBand.Notable
        : ReadingRetentionBand.Severe;
}

/// <summary>
/// Presentation settings for the retention curve. The numeric cutoffs live in
/// <see cref="ReadingRetentionThresholds"/>. The volatile windows name how many
/// leading and trailing positions are never reported as drops.
/// </summary>
public sealed record ReadingRetentionOptions
{
    /// Leading positions whose drops are shown as expected, not as an indicted decision.
    public int LeadingVolatilePositions { get; init; } = 2;

    /// Trailing positions whose drops are shown as expected, not as an indicted decision.
    public int TrailingVolatilePositions { get; init; } = 3;

    /// <summary>
    /// This is one shared instance. Because the record only has init setters, callers derive
    /// variants with a with expression instead of changing it.
    /// </summary>
    public static ReadingRetentionOptions Default { get; } = new();
}

/// <summary>
/// One position of the curve. <c>CumulativeRetention</c> is relative to the cohort of
/// the first position. <c>MarginalRetention</c> and <c>Band</c> are null on the first
/// position, and wherever the prior position had no readers to compare against.
/// </summary>
public sealed record ReadingRetentionPoint(
    int PositionIndex,
    int ReaderCount,
    double? CumulativeRetention,
    double? MarginalRetention,
    ReadingRetentionBand? Band);

/// <summary>
/// A position whose marginal retention falls below the steady floor. This is a
/// geometric calculation; callers must not promote it into a causal claim.
/// </summary>
public sealed record ReadingRetentionDrop(
    int MeasuredAtPositionIndex,
    int IndictedPositionIndex,
    double MarginalRetention,
    int LostReaderCount,
    ReadingRetentionBand Band);

