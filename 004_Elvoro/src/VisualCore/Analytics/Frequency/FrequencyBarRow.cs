/*
 * Maps tag and note frequency results into one bar-row record, so both kinds can be drawn as bars
 * with a name, color, two counts and an optional tag id.
 */
namespace Elvoro.VisualCore.Analytics.Frequency;

public sealed record FrequencyBarRow(
    string Name,
    string ColorHex,
    int SceneCount,
    int BeatCount,
    Guid? TagId)
{
    public static FrequencyBarRow FromTag(TagFrequency frequency)
    {
        return new FrequencyBarRow(
            frequency.Tag.Name,
            frequency.Tag.ColorHex,
            frequency.SceneCount,
            frequency.BeatCount,
            frequency.Tag.TagId);
    }

    public static FrequencyBarRow FromNote(NoteFrequency frequency)
    {
        // For notes, the scene count fills both count slots and TagId stays null.
        return new FrequencyBarRow(
            $"Note: {frequency.Note.Title}",
            "#CDAA6A",
            frequency.SceneCount,
            frequency.SceneCount,
            null);
    }
}

public sealed record NotePresenceRow(
    AnalyticsNoteFacts Note,
    System.Collections.Immutable.ImmutableArray<int> SceneCounts);
