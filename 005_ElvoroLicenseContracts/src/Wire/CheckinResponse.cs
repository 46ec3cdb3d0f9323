/*
 * JSON body of a check-in reply, mapped to camelCase names, where Status is always written and
 * each other member is omitted while null. It has the activation reply's fields minus the slot
 * counts: a token, deadline, issued major and optional replacement key with its major.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record CheckinResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("activationToken"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ActivationToken = null,
    [property: JsonPropertyName("checkinDeadlineUtc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CheckinDeadlineUtc = null,
    [property: JsonPropertyName("issuedMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? IssuedMajor = null,
    [property: JsonPropertyName("replacementLicenseKey"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReplacementLicenseKey = null,
    [property: JsonPropertyName("replacementIssuedMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ReplacementIssuedMajor = null);
