/*
 * Entry point: logging and crash handling are set up before anything else, then Avalonia runs
 * under the classic desktop lifetime. A normal return logs and shuts logging down, while an
 * escaping exception goes to the fatal handler with the UI thread marked as no longer alive.
 */
using System;
using Avalonia;
using Avalonia.Logging;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shared.Media.Phosphor;
using XamlMcp.Avalonia;

namespace Elvoro.AvaloniaUI;

internal sealed class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        AppLogging.Initialize();
        CrashHandler.Install();
        var log = AppLogging.CreateLogger("Elvoro.Startup");
        log.LogInformation("Elvoro starting (pid {Pid})", Environment.ProcessId);

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            log.LogInformation("Elvoro exited cleanly");
            AppLogging.Shutdown();
        }
        catch (Exception ex)
        {
            CrashHandler.HandleFatal(ex, source: "Program.Main", uiThreadAlive: false);
        }
    }

    /// <summary>
    /// Registers the Phosphor icon font collection alongside Inter, and traces Avalonia's own
    /// logging at Warning and above.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .AttachXamlMcp()
            .ConfigureFonts(static fontManager =>
            {
                fontManager.AddFontCollection(new PhosphorFontCollection());
            })
            .WithInterFont()
            .LogToTrace(LogEventLevel.Warning);
}
