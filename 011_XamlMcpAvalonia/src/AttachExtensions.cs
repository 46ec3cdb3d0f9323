/*
 * Starts one shared inspector server for an Avalonia desktop app, from an Application in debug
 * builds or from the app builder when XAML_MCP is "1". Both paths run one locked routine that
 * seeds already-open windows, starts the server, posts the main window title and disposes the
 * server at process exit.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Diagnostics;
using XamlMcp.Avalonia.Compat;
using XamlMcp.Avalonia.Dispatch;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Avalonia.Observation;
using XamlMcp.Agent.Hosting;

namespace XamlMcp.Avalonia;

public static class AttachExtensions
{
    static readonly object s_gate = new();
    static DesktopAgentServer? s_server;

    /// <summary>
    /// The compiler drops calls to this overload when the calling code is built without DEBUG
    /// defined.
    /// </summary>
    [Conditional("DEBUG")]
    public static void AttachXamlMcp(this Application application)
    {
        AttachCore();
    }

    public static AppBuilder AttachXamlMcp(this AppBuilder builder) =>
        Environment.GetEnvironmentVariable("XAML_MCP") is "1"
            ? builder.AfterSetup(_ => AttachCore())
            : builder;

    static void AttachCore()
    {
        lock (s_gate)
        {
            // The lock and null check make repeated attaches do nothing.
            if (s_server is not null)
                return;
            var popups = new PopupRegistry();
            var journal = new TopLevelJournal();
            IReadOnlyList<Window>? existing = (Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime)?.Windows;
            if (existing is not null)
                popups.Seed(existing);
            var compat = AvaloniaCompat.Create();
            s_server = DesktopAgentServer.Start(new InspectorService(
                compat,
                new NodeRegistry(),
                new DesktopRootsProvider(popups, null),
                journal,
                new UiDispatcher()));
            // Background priority defers reading the title to the UI thread, and the
            // null-conditional chain passes null when no main window is set.
            Dispatcher.UIThread.Post(
                () => s_server?.RefreshMainWindowTitle(
                    (Application.Current?.ApplicationLifetime
                        as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Title),
                DispatcherPriority.Background);
            // The wait is capped at two seconds, so a stalled disposal cannot hold up process exit
            // longer than that.
            AppDomain.CurrentDomain.ProcessExit += (_, _) => s_server?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
    }
}
