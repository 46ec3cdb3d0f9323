using System.Text.Json.Serialization;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Immutable snapshot of the activation record persisted for this machine.
/// </summary>
public sealed record LicenseState(
	string? LicenseKey,
	string? ActivationToken,
	DateTimeOffset? LastSuccessfulCheckinUtc,
	string? FallbackInstallationId,
	[property: JsonPropertyName("ownedEditionMajor")] int? IssuedMajor = null,
	DateTimeOffset? LastSeenUtc = null,
	bool TrialForfeitedByRevocation = false,
	string? PendingDeactivationKey = null)
{
	/// <summary>
	/// Represents the state when no activation record is present or readable on the current machine.
	/// </summary>
	public static readonly LicenseState Empty = new(null, null, null, null, null, null, false, null);
}
