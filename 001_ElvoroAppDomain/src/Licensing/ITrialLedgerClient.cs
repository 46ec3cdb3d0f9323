using Elvoro.License.Contracts.Wire;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Transport-only client for the trial clock's version-0 ledger endpoint — the same
/// TLS/pin/timeout transport <see cref="ILicenseClient"/>'s existing six operations use,
/// split onto a separate interface so licensing's trial code does not widen that boundary's
/// surface. It carries no license authority, so neither Ed25519 request nor
/// response signature is used (MVP plan §10.2); callers canonicalize and verify the response
/// themselves.
/// </summary>
public interface ITrialLedgerClient
{
    /// <summary>
    /// The caller must canonicalize and verify the response itself, because this channel applies no
    /// signature.
    /// </summary>
    Task<LicenseClientResult<TrialLedgerResponse>> ReconcileAsync(TrialLedgerRequest request, CancellationToken cancellationToken);
}
