// Stand-in for the licence server, which is not served here. It listens on loopback only and
// refuses every activation, check-in, trial and coupon, so the program stays unlicensed; it keeps
// the bug reports sent to it as files in a folder. It knows no key and never issues a token.
using System.Net;
using System.Text.Json;
using Elvoro.License.Contracts.Wire;

namespace Elvoro.Stubs.LicenseServer;

public sealed class LicenseServerStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _bugReportFolder;

    public LicenseServerStandIn(int port, string bugReportFolder)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _bugReportFolder = bugReportFolder;
        _listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>The value for ELVORO_LICENSE_SERVER.</summary>
    public string BaseUrl { get; }

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5089;
        var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "elvoro-bug-reports");
        using var server = new LicenseServerStandIn(port, folder);
        server.Start();
        Console.WriteLine($"Licence server stand-in on {server.BaseUrl}, bug reports in {folder}");
        await Task.Delay(Timeout.Infinite);
    }

    public void Start()
    {
        Directory.CreateDirectory(_bugReportFolder);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                await AnswerAsync(context);
            }
        });
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        object? answer = context.Request.Url!.AbsolutePath.TrimEnd('/') switch
        {
            "/v1/activate" => new ActivateResponse(LicenseStatusValues.Invalid),
            "/v1/checkin" => new CheckinResponse(LicenseStatusValues.Invalid),
            "/v1/deactivate" => new DeactivateResponse(LicenseStatusValues.Invalid),
            "/v1/trial" => new TrialLedgerResponse(null, null, LicenseStatusValues.TrialMissing),
            "/v1/coupon" => new CouponResponse(LicenseStatusValues.CouponUnavailable),
            "/v1/bug-reports" => await KeepBugReportAsync(context.Request),
            _ => null,
        };
        context.Response.StatusCode = answer is null ? 404 : 200;
        if (answer is not null)
        {
            context.Response.ContentType = "application/json";
            await JsonSerializer.SerializeAsync(context.Response.OutputStream, answer, answer.GetType());
        }
        context.Response.Close();
    }

    private async Task<BugReportResponse> KeepBugReportAsync(HttpListenerRequest request)
    {
        var reportId = Guid.NewGuid().ToString("N");
        await using (var file = File.Create(Path.Combine(_bugReportFolder, reportId + ".json")))
        {
            await request.InputStream.CopyToAsync(file);
        }
        return new BugReportResponse(BugReportStatusValues.Accepted, reportId, DateTimeOffset.UtcNow);
    }

    public void Dispose() => _listener.Close();
}
