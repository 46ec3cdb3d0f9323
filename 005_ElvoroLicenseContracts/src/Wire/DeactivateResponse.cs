/*
 * JSON body of a deactivation reply, holding only a status string.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record DeactivateResponse(
    [property: JsonPropertyName("status")] string Status);
