namespace Elvoro.AppDomain.BetaReading;

/// <summary>What a reader question is anchored to (or whole-story).</summary>
public enum BetaReaderQuestionScope
{
    /// <summary>Anchored to the whole story, not a particular location.</summary>
    WholeStory,

    /// <summary>Anchored to all items at a given story-tree depth (e.g. chapter-level).</summary>
    Level,

    /// <summary>Anchored to a specific scene or folder.</summary>
    Target,
}
