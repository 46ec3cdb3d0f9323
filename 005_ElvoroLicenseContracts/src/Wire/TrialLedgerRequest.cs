/*
 * Trial ledger request keyed by installation id; the optional lease receipt is left out of the
 * JSON when null.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record TrialLedgerRequest(
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("leaseReceipt"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? LeaseReceipt = null);
