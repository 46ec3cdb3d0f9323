/*
 * Sends license, trial, coupon and bug-report calls to a license server as JSON over HTTP, and
 * turns transport, status and parsing failures into an Offline result instead of throwing. Each
 * public endpoint method only picks a relative path and hands off to GetAsync or PostAsync. Both
 * share the one HttpClient built in the constructor. The base address comes from an environment
 * override when it is set, and from a built-in default otherwise. The instance owns that
 * HttpClient, so no calls work after Dispose.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Elvoro.License.Contracts.Wire;

namespace Elvoro.AppDomain.Licensing;

public sealed class LicenseClient : ILicenseClient, ITrialLedgerClient, IDisposable
{
    /// <summary>
    /// Used only when the environment override is unset, empty or whitespace.
    /// </summary>
    public const string DefaultServerBaseUrl = "https://license.example";

    public const string ServerBaseUrlEnvironmentVariable = "ELVORO_LICENSE_SERVER";

    /// <summary>
    /// Applies to every request. When it runs out, HttpClient throws TaskCanceledException, which
    /// IsTransportFailure maps to Offline.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// These paths have no leading slash, so they resolve relative to BaseAddress. A base of
    /// host/api with no trailing slash gives host/v1/activate, because the last path segment is
    /// replaced.
    /// </summary>
    private const string ProductReleaseRelativeUrl = "v1/product-release";
    private const string ActivateRelativeUrl = "v1/activate";
    private const string CheckinRelativeUrl = "v1/checkin";
    private const string DeactivateRelativeUrl = "v1/deactivate";
    private const string TrialRelativeUrl = "v1/trial";
    private const string BugReportRelativeUrl = "v1/bug-reports";
    private const string CouponRelativeUrl = "v1/coupon";

    private readonly HttpClient _httpClient;

    public LicenseClient()
        : this(ResolveServerBaseUrl())
    {
    }

    public LicenseClient(string serverBaseUrl)
    {
        // Null, empty or whitespace input throws here. Text that is not an absolute URI throws
        // UriFormatException from new Uri below.
        ArgumentException.ThrowIfNullOrWhiteSpace(serverBaseUrl);

        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(serverBaseUrl),
            Timeout = RequestTimeout,
        };
    }

    /// <summary>
    /// The override is returned untrimmed. A value made only of whitespace counts as unset.
    /// </summary>
    private static string ResolveServerBaseUrl()
    {
        string? overrideUrl =
            Environment.GetEnvironmentVariable(ServerBaseUrlEnvironmentVariable);

        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            return overrideUrl;
        }

        return DefaultServerBaseUrl;
    }

    public Task<LicenseClientResult<ProductReleaseResponse>> GetProductReleaseAsync(
        CancellationToken cancellationToken) =>
        GetAsync<ProductReleaseResponse>(ProductReleaseRelativeUrl, cancellationToken);

    public Task<LicenseClientResult<ActivateResponse>> ActivateAsync(
        ActivateRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<ActivateRequest, ActivateResponse>(
            ActivateRelativeUrl, request, cancellationToken);

    public Task<LicenseClientResult<CheckinResponse>> CheckinAsync(
        CheckinRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<CheckinRequest, CheckinResponse>(
            CheckinRelativeUrl, request, cancellationToken);

    public Task<LicenseClientResult<DeactivateResponse>> DeactivateAsync(
        DeactivateRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<DeactivateRequest, DeactivateResponse>(
            DeactivateRelativeUrl, request, cancellationToken);

    public Task<LicenseClientResult<BugReportResponse>> SubmitBugReportAsync(
        BugReportRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<BugReportRequest, BugReportResponse>(
            BugReportRelativeUrl, request, cancellationToken);

    public Task<LicenseClientResult<CouponResponse>> RequestCouponAsync(
        CouponRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<CouponRequest, CouponResponse>(
            CouponRelativeUrl, request, cancellationToken);

    /// <summary>
    /// Serves ITrialLedgerClient and posts to the trial path, not to a ledger-named one.
    /// </summary>
    public Task<LicenseClientResult<TrialLedgerResponse>> ReconcileAsync(
        TrialLedgerRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<TrialLedgerRequest, TrialLedgerResponse>(
            TrialRelativeUrl, request, cancellationToken);

    private async Task<LicenseClientResult<TResponse>> GetAsync<TResponse>(
        string relativeUrl,
        CancellationToken cancellationToken)
    {
        try
        {
            // GetFromJsonAsync throws HttpRequestException on a non-success status, and the filter
            // below turns that into Offline.
            TResponse? response = await _httpClient
                .GetFromJsonAsync<TResponse>(relativeUrl, cancellationToken)
                .ConfigureAwait(false);

            // A body that is the JSON literal null deserializes to null and is reported as
            // Offline, not as Ok.
            return response is null
                ? LicenseClientResult<TResponse>.Offline()
                : LicenseClientResult<TResponse>.Ok(response);
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return LicenseClientResult<TResponse>.Offline();
        }
    }

    private async Task<LicenseClientResult<TResponse>> PostAsync<TRequest, TResponse>(
        string relativeUrl,
        TRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage httpResponse = await _httpClient
                .PostAsJsonAsync(relativeUrl, request, cancellationToken)
                .ConfigureAwait(false);

            // Any non-2xx status returns Offline without reading the body, so the server's error
            // detail is dropped.
            if (!httpResponse.IsSuccessStatusCode)
            {
                return LicenseClientResult<TResponse>.Offline();
            }

            TResponse? response = await httpResponse.Content
                .ReadFromJsonAsync<TResponse>(cancellationToken)
                .ConfigureAwait(false);

            return response is null
                ? LicenseClientResult<TResponse>.Offline()
                : LicenseClientResult<TResponse>.Ok(response);
        }
        catch (Exception exception) when (IsTransportFailure(exception))
        {
            return LicenseClientResult<TResponse>.Offline();
        }
    }

    /// <summary>
    /// Only these exception types become Offline, and any other type propagates. Cancellation by
    /// the caller's token is matched too, so a cancelled call returns Offline rather than throwing.
    /// </summary>
    private static bool IsTransportFailure(Exception exception) =>
        exception is HttpRequestException
            or TaskCanceledException
            or OperationCanceledException
            or JsonException
            or InvalidOperationException
            or NotSupportedException;

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
