/*
 * Maps each UsageSummaryScope member to a fixed English display label.
 */
using System;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

public static class UsageSummaryScopeDisplay
{
    public static string For(UsageSummaryScope scope)
    {
        // Any value outside the four named members, such as a cast integer, throws
        // ArgumentOutOfRangeException instead of falling back to a default label.
        return scope switch
        {
            UsageSummaryScope.Today => "Today",
            UsageSummaryScope.Month => "Month",
            UsageSummaryScope.Year => "Year",
            UsageSummaryScope.Total => "Total",
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Unhandled UsageSummaryScope value.")
        };
    }
}
