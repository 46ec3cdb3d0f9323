/*
 * Declares the wire records for email-based recovery, reset requests and token-based reset
 * confirmation; each request carries a single string.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record RecoverRequest(
    [property: JsonPropertyName("email")] string Email);

public sealed record ResetRequestRequest(
    [property: JsonPropertyName("email")] string Email);

public sealed record ResetConfirmRequest(
    [property: JsonPropertyName("token")] string Token);

/// <summary>
/// DeactivatedCount is omitted from the JSON when null, leaving status as the only field.
/// </summary>
public sealed record ResetConfirmResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("deactivatedCount"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? DeactivatedCount = null);
