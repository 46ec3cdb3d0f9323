/*
 * Holds fixed Guid identifiers for four built-in metrics as static readonly fields, so every
 * caller compares against the same values.
 */
namespace Elvoro.VisualCore.Analytics;

/// <summary>Stable ThreadKind-06 identifiers for Elvoro's four built-in narrative metrics.</summary>
public static class AnalyticsBuiltInMetricIds
{
    public static readonly Guid Tension = new("00000006-0000-0000-0000-000000000001");
    public static readonly Guid Engagement = new("00000006-0000-0000-0000-000000000002");
    public static readonly Guid Clarity = new("00000006-0000-0000-0000-000000000003");
    public static readonly Guid Pacing = new("00000006-0000-0000-0000-000000000004");
}
