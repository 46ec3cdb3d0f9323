using Elvoro.License.Contracts.Wire;

namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Transport-only client for the license server. <see cref="LicenseValidationService"/>
/// canonicalizes <c>SignedPayload</c> bytes and owns all verification and decision logic.
/// </summary>
public interface ILicenseClient
{
    /// <summary>
    /// Every call returns a LicenseClientResult instead of throwing for transport failure, so
    /// offline is a result value the caller must check.
    /// </summary>
    Task<LicenseClientResult<ProductReleaseResponse>> GetProductReleaseAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The response is not verified here; the validation service canonicalizes SignedPayload and
    /// checks it before any state changes.
    /// </summary>
    Task<LicenseClientResult<ActivateResponse>> ActivateAsync(ActivateRequest request, CancellationToken cancellationToken);
    Task<LicenseClientResult<CheckinResponse>> CheckinAsync(CheckinRequest request, CancellationToken cancellationToken);
    Task<LicenseClientResult<DeactivateResponse>> DeactivateAsync(DeactivateRequest request, CancellationToken cancellationToken);
    Task<LicenseClientResult<CouponResponse>> RequestCouponAsync(CouponRequest request, CancellationToken cancellationToken);
    /// <summary>
    /// Shares the licence transport even though a bug report carries no licence authority.
    /// </summary>
    Task<LicenseClientResult<BugReportResponse>> SubmitBugReportAsync(BugReportRequest request, CancellationToken cancellationToken);
}
