/*
 * Tests license startup. A fresh install with no stored state evaluates to NeedsActivation and
 * opens in export-only mode, without sending a server request or writing anything to disk. The
 * mapping from status to launch mode gives the full app only for Licensed and TrialActive.
 * LicenseClient sends its product-release request to the base URL taken from an environment
 * variable and treats a 503 reply as Offline; that test uses a loopback TcpListener to read the
 * request line and answer by hand.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Elvoro.AppDomain.Licensing;
using Elvoro.License.Contracts.Wire;
using Xunit;

namespace Elvoro.Tests.Licensing;

public class LicenseStartupTests
{
    [Fact]
    public async Task FreshInstallStartsExportOnlyWithoutAskingTheServer()
    {
        // A unique temp directory that is never created; it still being absent at the end shows
        // that startup stored nothing.
        string directory = Path.Combine(Path.GetTempPath(), $"elvoro-license-{Guid.NewGuid():N}");
        var store = new LicenseStateStore(Path.Combine(directory, "license.dat"), new UnsupportedPlatformLicenseStateProtector());
        var client = new CountingLicenseClient();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The counting client is passed twice, as the license client and as the trial-ledger
        // client, so a call of either kind would raise Requests. The key is generated fresh, and
        // only its public half is handed over, as PEM.
        var service = new LicenseService(client, store, new FixedInstallationId(), key.ExportSubjectPublicKeyInfoPem(), client);

        LicenseStartupStatus status = await service.EvaluateStartupAsync();

        Assert.Equal(LicenseStartupStatus.NeedsActivation, status);
        Assert.Equal(AppLaunchMode.ExportOnly, LicenseLaunchModeResolver.Resolve(status));
        Assert.Equal(0, client.Requests);
        Assert.False(Directory.Exists(directory));
    }

    [Theory]
    [InlineData(LicenseStartupStatus.Licensed, AppLaunchMode.Full)]
    [InlineData(LicenseStartupStatus.TrialActive, AppLaunchMode.Full)]
    [InlineData(LicenseStartupStatus.NeedsActivation, AppLaunchMode.ExportOnly)]
    [InlineData(LicenseStartupStatus.EditionUpgradeRequired, AppLaunchMode.ExportOnly)]
    [InlineData(LicenseStartupStatus.RequiresConnection, AppLaunchMode.ExportOnly)]
    public void OnlyALicenseOrARunningTrialOpensTheFullApp(LicenseStartupStatus status, AppLaunchMode expected) =>
        Assert.Equal(expected, LicenseLaunchModeResolver.Resolve(status));

    [Fact]
    public async Task ClientAsksTheServerNamedByTheEnvironment()
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // to build the server URL.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        // The old value is saved so that the finally block can restore it, because the environment
        // variable is process-wide and would otherwise carry over into other tests.
        string? previous = Environment.GetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable);
        Environment.SetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable, server);
        try
        {
            using var client = new LicenseClient();
            // The request is started without being awaited, so the test can accept the connection
            // and answer it first. WaitAsync limits the wait for the connection to ten seconds.
            Task<LicenseClientResult<ProductReleaseResponse>> call = client.GetProductReleaseAsync(CancellationToken.None);
            using TcpClient connection = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            NetworkStream stream = connection.GetStream();
            // Only the request line is read; the rest of the request is ignored.
            string requestLine = new StreamReader(stream).ReadLine() ?? string.Empty;
            // The stand-in refuses, as the real stand-in server does for everything.
            await stream.WriteAsync("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());

            Assert.StartsWith("GET /v1/product-release", requestLine);
            Assert.Equal(LicenseTransportStatus.Offline, (await call).TransportStatus);
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable, previous);
        }
    }

    private sealed class FixedInstallationId : IInstallationIdProvider
    {
        public string GetInstallationId() => "test-installation";
    }

    /// <summary>Counts every request and answers none of them.</summary>
    private sealed class CountingLicenseClient : ILicenseClient, ITrialLedgerClient
    {
        public int Requests { get; private set; }

        /// <summary>
        /// Every interface method goes through here, so Requests counts calls of any kind, and each
        /// call gets an already completed Offline result.
        /// </summary>
        private Task<LicenseClientResult<T>> Offline<T>()
        {
            Requests++;
            return Task.FromResult(LicenseClientResult<T>.Offline());
        }

        public Task<LicenseClientResult<ProductReleaseResponse>> GetProductReleaseAsync(CancellationToken cancellationToken) => Offline<ProductReleaseResponse>();
        public Task<LicenseClientResult<ActivateResponse>> ActivateAsync(ActivateRequest request, CancellationToken cancellationToken) => Offline<ActivateResponse>();
        public Task<LicenseClientResult<CheckinResponse>> CheckinAsync(CheckinRequest request, CancellationToken cancellationToken) => Offline<CheckinResponse>();
        public Task<LicenseClientResult<DeactivateResponse>> DeactivateAsync(DeactivateRequest request, CancellationToken cancellationToken) => Offline<DeactivateResponse>();
        public Task<LicenseClientResult<CouponResponse>> RequestCouponAsync(CouponRequest request, CancellationToken cancellationToken) => Offline<CouponResponse>();
        public Task<LicenseClientResult<BugReportResponse>> SubmitBugReportAsync(BugReportRequest request, CancellationToken cancellationToken) => Offline<BugReportResponse>();
        public Task<LicenseClientResult<TrialLedgerResponse>> ReconcileAsync(TrialLedgerRequest request, CancellationToken cancellationToken) => Offline<TrialLedgerResponse>();
    }
}
