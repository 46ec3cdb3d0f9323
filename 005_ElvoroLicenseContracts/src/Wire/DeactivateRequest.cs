/*
 * JSON body naming the license key and installation to deactivate; both fields are always written.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

public sealed record DeactivateRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("installationId")] string InstallationId);
