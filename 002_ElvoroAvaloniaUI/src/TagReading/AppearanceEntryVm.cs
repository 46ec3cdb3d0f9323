/*
 * Immutable view model for one scene where a tag appears, holding its position, title, authored
 * ancestor path and the titles of the beats that reference it.
 */
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.TagReading;

public sealed class AppearanceEntryVm
{
    public AppearanceEntryVm(
        int sceneIndex,
        string sceneTitle,
        IReadOnlyList<string> authoredAncestors,
        IReadOnlyList<string> beatTitles,
        SceneId sceneId)
    {
        SceneIndex = sceneIndex;
        SceneTitle = sceneTitle;
        AuthoredAncestors = authoredAncestors;
        BeatTitles = beatTitles;
        SceneId = sceneId;
    }

    public int SceneIndex { get; }

    public string SceneTitle { get; }

    public IReadOnlyList<string> AuthoredAncestors { get; }

    public IReadOnlyList<string> BeatTitles { get; }

    public SceneId SceneId { get; }

    public string DisplayTitle => SceneTitle;

    public int ReferenceCount => BeatTitles.Count;

    /// <summary>
    /// Pluralizes by count: one beat gives "1 reference", while zero or three give "0 references"
    /// or "3 references".
    /// </summary>
    public string ReferenceSummary => BeatTitles.Count == 1 ? "1 reference" : $"{BeatTitles.Count} references";
}
