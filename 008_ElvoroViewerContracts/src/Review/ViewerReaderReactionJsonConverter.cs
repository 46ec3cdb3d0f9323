/*
 * Converts ViewerReaderReaction to and from a JSON string. Read maps four names one-to-one and
 * folds three extra names ("dragging", "didNotBelieveIt", "lostTrackOfWho") into FeltOff. Write
 * emits only the four one-to-one names, so a value read from an extra name is written back as
 * "feltOff".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvoro.Viewer.Contracts.Review;

internal sealed class ViewerReaderReactionJsonConverter : JsonConverter<ViewerReaderReaction>
{
    public override ViewerReaderReaction Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Null, numeric and other non-string tokens are rejected, so the numeric enum form is not
        // accepted.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Viewer reader reaction must be a JSON string; found {reader.TokenType}.");
        }
        // Matching is exact and case-sensitive, so "LovedIt" or "lovedit" throws.
        return reader.GetString() switch
        {
            "none" => ViewerReaderReaction.None,
            "lovedIt" => ViewerReaderReaction.LovedIt,
            "confused" => ViewerReaderReaction.Confused,
            "feltOff" => ViewerReaderReaction.FeltOff,
            "dragging" => ViewerReaderReaction.FeltOff,
            "didNotBelieveIt" => ViewerReaderReaction.FeltOff,
            "lostTrackOfWho" => ViewerReaderReaction.FeltOff,
            string value => throw new JsonException($"Viewer reader reaction names an undefined value: '{value}'.")
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        ViewerReaderReaction value,
        JsonSerializerOptions options)
    {
        // The default arm catches integers cast to the enum that match none of its declared
        // members.
        writer.WriteStringValue(value switch
        {
            ViewerReaderReaction.None => "none",
            ViewerReaderReaction.LovedIt => "lovedIt",
            ViewerReaderReaction.Confused => "confused",
            ViewerReaderReaction.FeltOff => "feltOff",
            _ => throw new JsonException($"Viewer reader reaction names an undefined value: '{value}'.")
        });
    }
}
