using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.License.Contracts;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>
/// Start and licence gate: the App's own gate over the real services, the licence client talking to
/// the stand-in, which refuses every activation, trial and check.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class LicenceGateTests
{
    [Fact]
    public Task AFreshInstallOpensTheExportOnlyWindowAndActivateTrialAndRetryAreRefused() => AnalyticsHeadless.Run(async () =>
    {
        var services = ShellHarness.Services();
        var licence = services.GetRequiredService<LicenseService>();
        var status = await licence.EvaluateStartupAsync();
        // The desktop lifetime the gate sets its window on; it never ends the shared session.
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // As App.OnFrameworkInitializationCompleted does once the status is known.
        typeof(App).GetMethod("ShowWindowForLicenseStatus", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [desktop, services, licence, null, status]);

        var window = Assert.IsType<ExportOnlyWindow>(desktop.MainWindow);
        var gate = Assert.IsType<ExportOnlyWindowViewModel>(window.DataContext);
        var confirmed = false;
        gate.LicenseConfirmed += () => confirmed = true;
        Assert.Equal("Export only", gate.FloorIdentityMessage);

        // A well-formed key the stand-in has never issued.
        gate.Activation.LicenseKeyInput = LicenseKeyFormat.Generate();
        Assert.True(gate.Activation.ActivateCommand.CanExecute(null));
        await gate.Activation.ActivateCommand.ExecuteAsync(null);
        Assert.True(gate.Activation.StatusIsError);
        Assert.False(string.IsNullOrEmpty(gate.Activation.StatusMessage));

        Assert.True(gate.CanStartTrial);
        await gate.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal("Elvoro couldn't start the trial. Check your connection and try again.", gate.VerificationStatusMessage);

        gate.VerificationStatusMessage = null;
        await gate.RetryVerificationCommand.ExecuteAsync(null);
        Assert.NotNull(gate.VerificationStatusMessage);

        Assert.False(confirmed);
        Assert.Same(window, desktop.MainWindow);
        Assert.Equal(LicenseStartupStatus.NeedsActivation, await licence.EvaluateStartupAsync());
        window.Close();
    });
}
