using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Threading;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Stubs.LicenseServer;
using Microsoft.Extensions.DependencyInjection;

namespace Elvoro.Tests.Shell;

/// <summary>
/// What the shell tests share: the licence stand-in on a free loopback port (named by
/// ELVORO_LICENSE_SERVER before the services are built), the real services, and temp folders.
/// </summary>
internal static class ShellHarness
{
    private static readonly Lazy<LicenseServerStandIn> StandIn = new(() =>
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new LicenseServerStandIn(port, TempFolder("bug-reports"));
        server.Start();
        return server;
    });

    /// <summary>The real services, their licence client talking to the stand-in.</summary>
    public static IServiceProvider Services()
    {
        Environment.SetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable, StandIn.Value.BaseUrl);
        return AppServices.BuildAppProvider();
    }

    /// <summary>
    /// The main window with its real view model, as App shows it behind the gate; a failed store
    /// operation fails the test instead of opening a dialog.
    /// </summary>
    public static async Task<(MainWindow Window, MainWindowViewModel Shell)> OpenMainWindow(string? startupPath = null)
    {
        var services = Services();
        var shell = services.GetRequiredService<MainWindowViewModel>();
        shell.StartupProjectPathOverride = startupPath ?? "--new-project=0";
        shell.SqliteFailureReporter = failure => throw new Xunit.Sdk.XunitException("Store operation failed: " + failure);
        var window = new MainWindow(services.GetRequiredService<Elvoro.AvaloniaUI.Themes.IThemeService>()) { DataContext = shell };
        window.Show();
        await Settle();
        return (window, shell);
    }

    public static string TempFolder(string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), "elvoro-shell-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.GetDirectoryName(folder)!);
        return folder;
    }

    /// <summary>Runs the dispatcher until <paramref name="done"/> holds, at most ten seconds.</summary>
    public static async Task Until(Func<bool> done)
    {
        var stop = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < stop)
            await Settle(1);
    }

    public static async Task Settle(int rounds = 6)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
