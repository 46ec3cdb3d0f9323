using System;
using System.Text.Json.Serialization;

namespace Elvoro.License.Contracts.ActivationToken;

/// <summary>
/// The signed claim set carried inside an activation token.
///
/// Wherever this type appears inside a token it is the base64url-encoded JSON of this
/// record (see <see cref="ActivationTokenCodec"/>) and never the signature, which
/// travels separately.
///
/// The client verifies the signature over the raw payload bytes before it ever
/// deserializes them.
/// </summary>
/// <remarks>
/// The claim names are spelled on every property so that a serializer's default naming
/// policy cannot change them.
/// </remarks>
public sealed record ActivationTokenPayload(
    [property: JsonPropertyName("licenseId")] long LicenseId,
    [property: JsonPropertyName("activationId")] long ActivationId,
    [property: JsonPropertyName("installationId")] string InstallationId,
    [property: JsonPropertyName("issuedUtc")] DateTimeOffset IssuedUtc,
    [property: JsonPropertyName("checkinDeadlineUtc")] DateTimeOffset CheckinDeadlineUtc,
    [property: JsonPropertyName("leaseStatus")] string? LeaseStatus = null,
    [property: JsonPropertyName("trialStartUtc")] DateTimeOffset? TrialStartUtc = null,
    [property: JsonPropertyName("trialDurationDays")] int? TrialDurationDays = null);

/// <summary>
/// Framing and clock policy for the activation token.
/// </summary>
public static class ActivationTokenPolicy
{
    /// <summary>
    /// Separates the two halves of an activation token: base64url(payload) then
    /// base64url(signature), no alphabet collision (both are URL-safe).
    /// </summary>
    public const char TokenPartSeparator = '.';

    /// <summary>
    /// The exact number of parts a well-formed token has: payload, signature. Anything
    /// else is rejected before a single byte is decoded.
    /// </summary>
    public const int TokenPartCount = 2;

    /// <summary>
    /// The 90-day check-in validity window.
    /// </summary>
    public static readonly TimeSpan CheckinValidityWindow = TimeSpan.FromDays(90);
}
