/*
 * Stores one number for a metric key. The key id is fixed after construction, while Value can
 * change and is not checked here against the key's range.
 */
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Metrics;

public sealed class MetricValue : Identity<MetricValue, MetricValueId>
{
	public MetricValue(MetricValueId id, MetricKeyId metricKeyId, double value)
		: base(id)
	{
		MetricKeyId = metricKeyId;
		Value       = value;
	}

	public MetricValue(MetricKeyId metricKeyId, double value)
		: this(MetricValueId.New(), metricKeyId, value)
	{
	}

	// ──────────────────────────────────────────────
	// DATA
	// ──────────────────────────────────────────────

	public MetricKeyId MetricKeyId { get; }
	public double Value { get; set; }
}
