/*
 * Metric definition keyed by MetricKeyId, which AnalyticsDataset.MetricById indexes.
 */
namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsMetricFacts(Guid MetricKeyId, string Name, string ColorHex, bool ExpectedComplete);
