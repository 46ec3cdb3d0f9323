/*
 * Checks that the main window and its dialogs bind only to members their data has. A
 * BindingWarnings sink takes Avalonia's log output while the window visits each sidebar section,
 * opens Settings, opens and cancels the Word export options, and starts the guided tour. Each view
 * is rendered so its bindings evaluate. The earlier sink is put back before the assert, which
 * lists every missing member that was logged.
 */
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>The main window, its sections, Settings, the export options and the guide read only members their data holds.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ShellBindingTests
{
    [Fact]
    public Task EveryPathTheShellAndItsDialogsBindResolves() => AnalyticsHeadless.Run(async () =>
    {
        var sink = new BindingWarnings();
        var previous = Logger.Sink;
        // The sink is swapped in before any window exists, so warnings from the first layout are
        // caught.
        Logger.Sink = sink;
        try
        {
            var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
            await ShellHarness.Until(() => !shell.IsWarmingUp);
            foreach (var section in new[] { "Workspace", "Corkboard", "Library", "Map", "Analytics", "Goals", "BetaReading", "Books" })
            {
                shell.NavigateToSection(section);
                await Settle(window);
            }

            shell.OpenSettingsCommand.Execute(null);
            await Settle(window);
            var settings = window.OwnedWindows.OfType<SettingsWindow>().Single();
            // Rendering a frame runs layout and evaluates the dialog's bindings before it closes.
            settings.CaptureRenderedFrame();
            settings.Close();

            // Word export asks for its options first; cancelling the dialog ends it before any picker.
            var export = shell.Export.ExportDocxCommand.ExecuteAsync(null);
            // The export task is held, not awaited, because it waits on the options dialog that
            // Until polls for.
            await ShellHarness.Until(() => window.OwnedWindows.OfType<ExportOptionsWindow>().Any());
            var options = window.OwnedWindows.OfType<ExportOptionsWindow>().Single();
            options.CaptureRenderedFrame();
            // Close(false) is the cancel result. Awaiting the task then shows the export ended.
            options.Close(false);
            await export;

            shell.OpenDesktopGuideCommand.Execute(null);
            await Settle(window);
            await shell.DesktopGuide.StartTourCommand.ExecuteAsync(null);
            await Settle(window);
            window.Close();
        }
        finally
        {
            Logger.Sink = previous;
        }

        // Runs after the sink is restored. The message lists each missing member on its own line.
        Assert.True(sink.MissingMembers.Count == 0, string.Join(Environment.NewLine, sink.MissingMembers));
    });

    /// <summary>
    /// Adds a rendered frame and then runs any jobs the render queued.
    /// </summary>
    private static async Task Settle(Avalonia.Controls.Window window)
    {
        await ShellHarness.Settle();
        window.CaptureRenderedFrame();
        Dispatcher.UIThread.RunJobs();
    }
}
