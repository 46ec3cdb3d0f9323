namespace Elvoro.VisualCore.Analytics.Timelines;

/// <summary>
/// Which view the Explore thread tree uses: Decisions, Decisions with their choices, or All Threads.
/// </summary>
public enum TimelineTreeScope
{
    /// <summary>Interactive Thread decisions and outcomes.</summary>
    Decisions,

    /// <summary>Interactive Thread decisions plus their choices.</summary>
    DecisionChoices,

    /// <summary>
    /// All threads of the story.
    /// </summary>
    AllThreads,
}
