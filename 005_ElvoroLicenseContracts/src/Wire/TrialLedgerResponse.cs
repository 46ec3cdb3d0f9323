/*
 * Describes a trial ledger reply whose first-seen time and lease receipt are each omitted when
 * null.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

/// <summary>
/// When incoming JSON lacks status, the constructor default supplies "active".
/// </summary>
public sealed record TrialLedgerResponse(
    [property: JsonPropertyName("firstSeenUtc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? FirstSeenUtc,
    [property: JsonPropertyName("leaseReceipt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? LeaseReceipt,
    [property: JsonPropertyName("status")] string Status = "active");
