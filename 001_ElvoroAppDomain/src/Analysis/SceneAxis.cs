namespace Elvoro.AppDomain.Analysis;

/// <summary>
/// Which of the two top-level axes a per-scene analysis column lives on.
/// </summary>
public enum SceneAxis
{
    /// <summary>
    /// The story's narrative-discourse order, as authored.
    /// </summary>
    Discourse,

    /// <summary>
    /// The chronological order of the story's events.
    /// </summary>
    Chronology,
}
