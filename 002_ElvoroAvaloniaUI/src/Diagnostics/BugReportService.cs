using System.Reflection;
using System.Runtime.InteropServices;

using Elvoro.AppDomain.Licensing;
using Elvoro.License.Contracts.Wire;

namespace Elvoro.AvaloniaUI.Diagnostics;

/// <summary>
/// Bug-report submit service. Collects the user's three optional free-text
/// fields plus a small set of recent diagnostic files (see
/// <see cref="BugReportFileCollector"/>) and sends them — along with
/// app-version/OS metadata — via <see cref="LicenseService.SubmitBugReportAsync"/>.
/// </summary>
/// <remarks>
/// The awaited continuation may resume on a thread-pool thread, so any
/// UI-thread work belongs in the caller's continuation — this service
/// performs no UI-thread dispatch.
/// </remarks>
public sealed class BugReportService
{
    /// <summary>
    /// Transport and delivery status come entirely from this service; this class only shapes the
    /// request.
    /// </summary>
    private readonly LicenseService _licenseService;

    public BugReportService(LicenseService licenseService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
    }

    /// <summary>
    /// Submits the given bug report. At least one of
    /// <paramref name="summary"/>/<paramref name="action"/>/<paramref name="section"/>
    /// must have non-whitespace text — an all-blank call throws
    /// <see cref="ArgumentException"/>. A submit whose transport call is not
    /// delivered returns an unsuccessful result.
    /// </summary>
    public async Task<BugReportSubmitResult> SubmitAsync(string summary, string action, string section, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(summary);
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(section);

        // Trimmed values are what get sent, so surrounding whitespace never reaches the server.
        summary = summary.Trim();
        action = action.Trim();
        section = section.Trim();
        // After trimming, IsNullOrEmpty would suffice; the rule is that an all-blank report is
        // refused before any files are read.
        if (string.IsNullOrWhiteSpace(summary) && string.IsNullOrWhiteSpace(action) && string.IsNullOrWhiteSpace(section))
        {
            throw new ArgumentException("At least one bug report field must contain text.");
        }

        // One timestamp both anchors the 10-minute file window and is sent as the report time, so
        // they agree.
        var reportedUtc = DateTimeOffset.UtcNow;
        var files = BugReportFileCollector.Collect(reportedUtc, AppLogging.LogDirectory, AppLogging.CrashDirectory);
        var request = new BugReportRequest(
            summary,
            action,
            section,
            AppVersion(),
            RuntimeInformation.OSDescription,
            reportedUtc,
            files);

        // ConfigureAwait(false) is why the result may be produced off the UI thread; cancellation
        // or transport exceptions propagate to the caller.
        var result = await _licenseService.SubmitBugReportAsync(request, cancellationToken).ConfigureAwait(false);

        // A delivered report with a null response counts as failure, so Succeeded always implies a ReportId
        // from the server.
        return result.TransportStatus == LicenseTransportStatus.Ok && result.Response != null
            ? new BugReportSubmitResult(true, result.Response.ReportId)
            : new BugReportSubmitResult(false, null);
    }

    /// <summary>
    /// Mirrors <see cref="CrashHandler"/>'s app-version reflection chain.
    /// </summary>
    private static string AppVersion()
    {
        // Entry assembly can be null under some hosts, such as test runners; the executing
        // assembly is the fallback.
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }
}

/// <summary>Result of a <see cref="BugReportService.SubmitAsync"/> call, for a thin UI caller.</summary>
/// <param name="Succeeded">
/// <c>true</c> only for <c>LicenseTransportStatus.Ok</c> with a
/// non-null parsed response.
/// </param>
/// <param name="ReportId">The server's assigned report identifier; <c>null</c>
/// when <paramref name="Succeeded"/> is <c>false</c>.</param>
public sealed record BugReportSubmitResult(bool Succeeded, string? ReportId);
