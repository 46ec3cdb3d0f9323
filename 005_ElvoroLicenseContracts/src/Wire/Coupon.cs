/*
 * Defines the JSON wire shapes for a coupon exchange. A request sends a license key, and a
 * response returns a status string. Every other field on both records is optional and is left out
 * of the JSON when it holds its default.
 */
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.Wire;

/// <summary>
/// InstallationId is dropped when null and AcceptCurrentOffer when false, so a request built with
/// only a key serializes to just licenseKey.
/// </summary>
public sealed record CouponRequest(
    [property: JsonPropertyName("licenseKey")] string LicenseKey,
    [property: JsonPropertyName("installationId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? InstallationId = null,
    [property: JsonPropertyName("acceptCurrentOffer"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool AcceptCurrentOffer = false);

/// <summary>
/// Status is always written, and each other field is omitted when null, so a minimal response is
/// just {"status": ...}.
/// </summary>
public sealed record CouponResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("issuedMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? IssuedMajor = null,
    [property: JsonPropertyName("currentMajor"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? CurrentMajor = null,
    [property: JsonPropertyName("discountPercent"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? DiscountPercent = null,
    [property: JsonPropertyName("discountCode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DiscountCode = null,
    [property: JsonPropertyName("expiresUtc"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DateTimeOffset? ExpiresUtc = null);
