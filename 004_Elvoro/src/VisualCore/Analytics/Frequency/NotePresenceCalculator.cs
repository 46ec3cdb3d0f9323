/*
 * Builds a note-by-scene presence grid: scenes follow the caller's order, ids missing from the
 * dataset are dropped, and each note gets one count array indexed like that scene list. Rows are
 * sorted by note title, and the frequency view sums each row into a ranking.
 */
using System.Collections.Immutable;

namespace Elvoro.VisualCore.Analytics.Frequency;

public sealed record NotePresenceGrid(
    ImmutableArray<AnalyticsSceneFacts> Scenes,
    ImmutableArray<NotePresenceRow> Rows,
    int MaximumCount);

public sealed record NoteFrequency(AnalyticsNoteFacts Note, int SceneCount);

public static class NotePresenceCalculator
{
    public const string NoteAccentColorHex = "#CDAA6A";

    public static NotePresenceGrid Calculate(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds)
    {
        ImmutableArray<AnalyticsSceneFacts> scenes = orderedSceneIds.Where(dataset.SceneById.ContainsKey).Select(sceneId => dataset.SceneById[sceneId]).ToImmutableArray();
        var noteCounts = new Dictionary<Guid, int[]>();
        // A scene that references a note several times adds only one, so every cell is 0 or 1.
        foreach (var (scene, index) in scenes.Select((scene, index) => (scene, index)))
            foreach (var noteId in scene.ReferencedNoteIds.Distinct())
                if (dataset.Notes.Any(note => note.NoteId == noteId))
                {
                    if (!noteCounts.TryGetValue(noteId, out var counts)) { counts = new int[scenes.Length]; noteCounts.Add(noteId, counts); }
                    counts[index]++;
                }
        var rows = noteCounts.Select(pair => new NotePresenceRow(dataset.Notes.First(note => note.NoteId == pair.Key), pair.Value.ToImmutableArray()))
            .OrderBy(row => row.Note.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToImmutableArray();
        // With no rows, DefaultIfEmpty yields 0; otherwise the maximum is 1.
        return new NotePresenceGrid(scenes, rows, rows.SelectMany(row => row.SceneCounts).DefaultIfEmpty().Max());
    }

    /// <summary>
    /// Ties in scene count are broken by title.
    /// </summary>
    public static ImmutableArray<NoteFrequency> CalculateFrequency(AnalyticsDataset dataset, IReadOnlyList<Guid> orderedSceneIds) =>
        Calculate(dataset, orderedSceneIds).Rows
            .Select(row => new NoteFrequency(row.Note, row.SceneCounts.Sum()))
            .OrderByDescending(frequency => frequency.SceneCount)
            .ThenBy(frequency => frequency.Note.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToImmutableArray();
}
