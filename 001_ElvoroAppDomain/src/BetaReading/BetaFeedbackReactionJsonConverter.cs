/*
 * Maps the reaction enum to and from a camel-cased JSON string through System.Text.Json. Several
 * read spellings collapse to one value, so a read-then-write round trip can change the stored
 * text, for example "dragging" is read and then written back as "feltOff".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Elvoro.AppDomain.BetaReading;

/// <summary>Converts the reaction to and from its string spelling, reading retired spellings as <see cref="BetaFeedbackReaction.FeltOff"/>.</summary>
public sealed class BetaFeedbackReactionJsonConverter : JsonConverter<BetaFeedbackReaction>
{
    public override BetaFeedbackReaction Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Numbers and other token types throw, so numeric enum values stored in JSON fail instead
        // of being cast.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Beta feedback reaction must be a JSON string; found {reader.TokenType}.");
        }

        var value = reader.GetString();
        return value switch
        {
            "none" => BetaFeedbackReaction.None,
            "lovedIt" => BetaFeedbackReaction.LovedIt,
            "confused" => BetaFeedbackReaction.Confused,
            "feltOff"
                or "dragging"
                or "didNotBelieveIt"
                or "lostTrackOfWho" => BetaFeedbackReaction.FeltOff,
            _ => throw new JsonException($"Beta feedback reaction names an undefined value: '{value}'."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        BetaFeedbackReaction value,
        JsonSerializerOptions options)
    {
        // Only four values are written; any other value, such as a cast integer, throws instead of
        // writing text that Read would reject.
        writer.WriteStringValue(value switch
        {
            BetaFeedbackReaction.None => "none",
            BetaFeedbackReaction.LovedIt => "lovedIt",
            BetaFeedbackReaction.Confused => "confused",
            BetaFeedbackReaction.FeltOff => "feltOff",
            _ => throw new JsonException($"Beta feedback reaction names an undefined value: '{value}'."),
        });
    }
}
