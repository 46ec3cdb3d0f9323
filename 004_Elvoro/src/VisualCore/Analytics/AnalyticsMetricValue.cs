/*
 * One numeric reading, joined to its metric definition through MetricKeyId.
 */
namespace Elvoro.VisualCore.Analytics;

public sealed record AnalyticsMetricValue(Guid MetricKeyId, double Value);
