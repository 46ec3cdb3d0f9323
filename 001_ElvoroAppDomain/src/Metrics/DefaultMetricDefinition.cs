namespace Elvoro.AppDomain.Metrics;

/// <summary>
/// Definition of a default metric key. The ids match
/// Elvoro.VisualCore.Analytics.AnalyticsBuiltInMetricIds so the analytics
/// projection can read a metric's authored display color.
/// </summary>
/// <param name="Id">Pinned stable identity (locale-independent).</param>
/// <param name="Name">Author-facing name.</param>
/// <param name="Min">Default lower bound of the numeric range.</param>
/// <param name="Max">Default upper bound of the numeric range.</param>
/// <param name="ColorHex">Default authored display color, "#RRGGBB".</param>
/// <param name="ExpectedComplete">True if single-track projection is expected to reach every scene.</param>
public sealed record DefaultMetricDefinition(
	Guid Id,
	string Name,
	double Min,
	double Max,
	string ColorHex,
	bool ExpectedComplete);
