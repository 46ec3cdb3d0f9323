/*
 * Ranks thread roles as integers, with Payoff highest at 4, so callers can compare roles.
 */
namespace Elvoro.VisualCore.Analytics;

public static class AnalyticsThreadRolePriority
{
    /// <summary>
    /// Null or any unlisted role ranks 0, below Plant.
    /// </summary>
    public static int Of(AnalyticsThreadRole? role) => role switch
    {
        AnalyticsThreadRole.Payoff => 4,
        AnalyticsThreadRole.Reveal => 3,
        AnalyticsThreadRole.Misdirect => 2,
        AnalyticsThreadRole.Plant => 1,
        _ => 0,
    };
}
