/*
 * JSON body of an activation reply, mapped by System.Text.Json to fixed camelCase names. Status is
 * always written, and every other member is dropped from the output while null. One shape
 * therefore carries anything from a bare status to a token with deadline, slot counts, issued
 * major and replacement key.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

/// <summary>
/// Counts and majors are nullable ints, so a field absent from the JSON reads back as null rather
/// than zero.
/// </summary>
public sealed record ActivateResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("activationToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActivationToken = null,
    [property: JsonPropertyName("checkinDeadlineUtc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CheckinDeadlineUtc = null,
    [property: JsonPropertyName("activeSlots"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ActiveSlots = null,
    [property: JsonPropertyName("maxSlots"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? MaxSlots = null,
    [property: JsonPropertyName("issuedMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? IssuedMajor = null,
    [property: JsonPropertyName("replacementLicenseKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReplacementLicenseKey = null,
    [property: JsonPropertyName("replacementIssuedMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReplacementIssuedMajor = null);
