/*
 * Builds the service provider, applies the saved font and theme, and then, on desktop, decides
 * from the license startup status which window to open. If the quick local evaluation needs
 * confirming, shutdown becomes explicit so the process stays alive with no window while an async
 * evaluation runs. Once that evaluation has opened a window, last-window-close shutdown is
 * restored. The status opens either the full main window or an export-only window, and confirming
 * a license in the export-only window swaps in the main window using the same view model. After
 * the main window shows, a background task refreshes its banners and keeps re-evaluating while
 * reconciliation is pending.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        var services = AppServices.BuildAppProvider();

        var settingsService = services.GetRequiredService<ISettingsService>();
        var themeService = services.GetRequiredService<IThemeService>();
        AppFont.ApplyApplicationFamily(this, settingsService.Current.ApplicationFontFamily);
        // Later settings changes reapply the font, so it follows edits without a restart.
        settingsService.Changed += updated =>
            AppFont.ApplyApplicationFamily(this, updated.ApplicationFontFamily);

        // Restore the saved theme.
        var savedName = settingsService.Current.ThemeName;
        // The name match is ordinal, so it is case-sensitive. A missing or unknown saved name
        // falls back to the first theme, which requires at least one theme to be available.
        var theme = themeService.Available
            .FirstOrDefault(t => string.Equals(t.Name, savedName, StringComparison.Ordinal))
            ?? themeService.Available[0];
        themeService.Apply(theme);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            CrashHandler.InstallDispatcher();

            var licenseService = services.GetRequiredService<LicenseService>();
            var startupProjectPath = ResolveStartupProjectPath(desktop.Args);

            var startupStatus = licenseService.EvaluateStartup();
            // A trial that was forfeited through revocation does not count as a recorded trial
            // here.
            var hasRecordedTrial = licenseService.HasRecordedTrial()
                && !licenseService.CurrentState.TrialForfeitedByRevocation;
            // For example, Licensed with a recorded trial takes the async path, while Licensed
            // with no recorded trial shows its window straight away.
            var needsAuthoritativeCheck =
                startupStatus == LicenseStartupStatus.NeedsActivation
                || startupStatus == LicenseStartupStatus.TrialActive
                || (startupStatus == LicenseStartupStatus.Licensed && hasRecordedTrial);

            if (needsAuthoritativeCheck)
            {
                // The app has no window until the async check completes, so explicit shutdown
                // holds it open; the mode is switched back once a window is shown.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // This is not awaited, so startup returns at once; failures are handled inside the
                // method.
                _ = CompleteAuthoritativeStartupAsync(desktop, services, licenseService, startupProjectPath);
            }
            else
            {
                ShowWindowForLicenseStatus(desktop, services, licenseService, startupProjectPath, startupStatus);
            }

            // Revocation mid-session only posts a notice on the UI thread and leaves open windows
            // alone. MainWindow is read when the post runs, so the notice uses whichever window is
            // current then.
            licenseService.LicenseRevoked += (_, _) => Dispatcher.UIThread.Post(() =>
                _ = MessageDialog.NoticeAsync(
                    desktop.MainWindow,
                    "License no longer active",
                    "Your Elvoro license is no longer active. Your work here is safe. Save and close whenever you're ready. Elvoro will ask you to activate again the next time it starts.",
                    MessageTone.Warning,
                    "OK"));
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task CompleteAuthoritativeStartupAsync(
        IClassicDesktopStyleApplicationLifetime desktop,
        IServiceProvider services,
        LicenseService licenseService,
        string? startupProjectPath)
    {
        try
        {
            var startupStatus = await licenseService.EvaluateStartupAsync();
            ShowWindowForLicenseStatus(desktop, services, licenseService, startupProjectPath, startupStatus);
            // This is restored only after a window is showing, so closing that window ends the
            // app.
            desktop.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }
        catch (Exception ex)
        {
            CrashHandler.HandleFatal(ex, "Authoritative startup", true);
        }
    }

    private static void ShowWindowForLicenseStatus(
        IClassicDesktopStyleApplicationLifetime desktop,
        IServiceProvider services,
        LicenseService licenseService,
        string? startupProjectPath,
        LicenseStartupStatus startupStatus)
    {
        // Full mode opens the main window, and every other mode opens the export-only window.
        if (LicenseLaunchModeResolver.Resolve(startupStatus) == AppLaunchMode.Full)
        {
            ShowMainWindow(desktop, services, licenseService, startupProjectPath);
            return;
        }

        ShowExportOnlyWindow(desktop, services, licenseService, startupProjectPath, startupStatus);
    }

    private static void ShowExportOnlyWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        IServiceProvider services,
        LicenseService licenseService,
        string? startupProjectPath,
        LicenseStartupStatus startupStatus)
    {
        var mainWindowViewModel = services.GetRequiredService<MainWindowViewModel>();
        // The path is set here so it carries over if the same view model is later promoted to the
        // main window.
        mainWindowViewModel.StartupProjectPathOverride = startupProjectPath;

        var exportOnlyViewModel = new ExportOnlyWindowViewModel(mainWindowViewModel, licenseService, startupStatus);
        var exportOnlyWindow = new ExportOnlyWindow(exportOnlyViewModel);
        // The main window is shown before the export-only window closes, so under
        // last-window-close shutdown a window stays open throughout.
        exportOnlyViewModel.LicenseConfirmed += () => Dispatcher.UIThread.Post(() =>
        {
            ShowMainWindow(desktop, services, licenseService, startupProjectPath, mainWindowViewModel);
            exportOnlyWindow.Close(true);
        });
        desktop.MainWindow = exportOnlyWindow;
        exportOnlyWindow.Show();
    }

    private static void ShowMainWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        IServiceProvider services,
        LicenseService licenseService,
        string? startupProjectPath,
        MainWindowViewModel? reuseViewModel = null)
    {
        // Reusing the view model keeps state built up during the export-only session.
        var mainWindowViewModel = reuseViewModel ?? services.GetRequiredService<MainWindowViewModel>();
        mainWindowViewModel.StartupProjectPathOverride = startupProjectPath;

        var window = new MainWindow(services.GetRequiredService<IThemeService>()) { DataContext = mainWindowViewModel };
        desktop.MainWindow = window;
        window.Show();
        // This is fire-and-forget, so the window appears without waiting on network checks.
        _ = RunBackgroundCheckinAndRefreshBannerAsync(licenseService, mainWindowViewModel);
    }

    private static async Task RunBackgroundCheckinAndRefreshBannerAsync(
        LicenseService licenseService,
        MainWindowViewModel mainWindowViewModel)
    {
        var result = await licenseService.CheckForProductUpdateAsync();
        // Banner updates are marshalled to the UI thread because the awaited calls may resume
        // elsewhere.
        await Dispatcher.UIThread.InvokeAsync(() => mainWindowViewModel.RefreshProductUpdateBanner(result));
        await Dispatcher.UIThread.InvokeAsync(mainWindowViewModel.RefreshLicenseReverificationBanner);

        // This polls once per retry interval, re-running the evaluation and refreshing the
        // reverification banner each time, until no reconciliation is pending.
        while (licenseService.IsReconciliationPending)
        {
            await Task.Delay(LicenseService.PendingNetworkRetryInterval);
            await licenseService.EvaluateStartupAsync();
            await Dispatcher.UIThread.InvokeAsync(mainWindowViewModel.RefreshLicenseReverificationBanner);
        }
    }

    /// <summary>
    /// Only the first argument is used, and a blank one yields null; for example, ["", "a"] gives
    /// null.
    /// </summary>
    private static string? ResolveStartupProjectPath(string[]? args)
    {
        if (args is null || args.Length == 0)
        {
            return null;
        }

        var candidate = args[0];
        return string.IsNullOrWhiteSpace(candidate) ? null : candidate;
    }
}
