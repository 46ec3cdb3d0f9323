namespace Elvoro.VisualCore.Analytics;

/// <summary>Whether analytics read the plan or the manuscript draft.</summary>
public enum AnalyticsInputLayer
{
    /// <summary>
    /// Selects which source layer analytics read from.
    /// </summary>
    Plan,
    Draft,
}

public enum AnalyticsThreadRole
{
    /// <summary>
    /// The role a thread entry plays within a thread.
    /// </summary>
    Plant,
    Reveal,
    Misdirect,
    Payoff,
}
