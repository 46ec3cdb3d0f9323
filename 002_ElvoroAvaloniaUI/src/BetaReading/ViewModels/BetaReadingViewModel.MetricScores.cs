using Elvoro.AppDomain.BetaReading;
using Elvoro.AppDomain.Metrics;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.BetaReading.ViewModels;

// The per-metric score readings the metrics page draws from: how many scores a metric has, whether a reader
// scored it, the average over a set of entries, and the anonymous name a reader's curve carries.
public partial class BetaReadingViewModel : NavigableSectionViewModel
{
    /// <summary>
    /// The scores the given readers left for a metric, counted once per score; an entry that sits in more
    /// than one bucket is counted once. Reader names match ignoring case.
    /// </summary>
    private static int CountScoresForMetric(IReadOnlyList<FeedbackBucket> buckets, Guid metricKeyId, IReadOnlyList<string> readers)
    {
        var readerSet = new HashSet<string>(readers, StringComparer.OrdinalIgnoreCase);
        return DistinctEntries(buckets)
            .Where(entry => readerSet.Contains(entry.ReaderName))
            .SelectMany(entry => entry.MetricScores)
            .Count(score => score.MetricKeyId == metricKeyId);
    }

    /// <summary>Whether the reader left at least one score for the metric; the name matches ignoring case.</summary>
    private static bool ReaderHasScoresForMetric(IReadOnlyList<FeedbackBucket> buckets, string reader, Guid metricKeyId) =>
        DistinctEntries(buckets)
            .Where(entry => string.Equals(entry.ReaderName, reader, StringComparison.OrdinalIgnoreCase))
            .SelectMany(entry => entry.MetricScores)
            .Any(score => score.MetricKeyId == metricKeyId);

    /// <summary>
    /// The mean of the metric's scores over the entries the filter keeps; null when none of them scored it,
    /// so a gap stays a gap rather than a zero.
    /// </summary>
    private static double? AverageScore(IEnumerable<BetaFeedbackEntry> entries, Func<BetaFeedbackEntry, bool> include, Guid metricKeyId) =>
        Average(entries.Where(include), metricKeyId);

    /// <summary>
    /// "Reader 3": the reader's place among every reader named in the project's receipts, ordered by name,
    /// so one reader keeps one number on every page.
    /// </summary>
    private string AnonymousReaderName(string readerName)
    {
        var readers = _project.BetaFeedback.Receipts
            .SelectMany(receipt => receipt.ReaderNames)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        var index = readers.FindIndex(name => string.Equals(name, readerName, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? "Reader" : $"Reader {index + 1}";
    }

    private static IEnumerable<BetaFeedbackEntry> DistinctEntries(IReadOnlyList<FeedbackBucket> buckets) =>
        buckets.SelectMany(bucket => bucket.AllEntries).Distinct(ReferenceEqualityComparer.Instance).Cast<BetaFeedbackEntry>();

    /// <summary>
    /// A metric's mean over the scenes readers scored directly: each available scene bucket's own mean first,
    /// then the mean of those, so a scene with many readings weighs no more than one with few. The count is
    /// every direct-scene score the mean rests on; with none, the value is null.
    /// </summary>
    private static (double? Value, int Count) DirectScenesMetricMeanOfMeans(IReadOnlyList<FeedbackBucket> buckets, MetricKey metricKey)
    {
        var sceneBuckets = buckets.Where(bucket => bucket.FolderTargetId is null && bucket.Target.IsAvailable).ToList();
        var count = sceneBuckets.SelectMany(bucket => bucket.AggregateEntries)
            .SelectMany(entry => entry.MetricScores)
            .Count(score => score.MetricKeyId == metricKey.Id.Value);
        var means = sceneBuckets.Select(bucket => Average(bucket.AggregateEntries, metricKey.Id.Value))
            .Where(mean => mean is not null)
            .Select(mean => mean!.Value)
            .ToList();
        return (means.Count == 0 ? null : means.Average(), count);
    }
}

