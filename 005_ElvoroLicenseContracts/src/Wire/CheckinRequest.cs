/*
 * JSON body for the check-in of one installation under a license key; the optional edition major
 * is omitted when null.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record CheckinRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("applicationEditionMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ApplicationEditionMajor = null);
