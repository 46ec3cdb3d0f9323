/*
 * Two headless tests drive export through the main window's view model, with the save or
 * Word-writing step replaced by a delegate. Each test loads a small project into a shell and shows
 * a window bound to it. It starts an export command without awaiting it, waits for the options
 * dialog the window owns, sets controls on that dialog and clicks one of its buttons, and only
 * then awaits the command. The user's settings are cloned before the export and put back in a
 * finally block. Settle pumps the UI dispatcher with short delays so the dialog can appear before
 * anything is checked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Publishing;

/// <summary>
/// Export as the writer sees it: the options dialog the main window opens, its controls set on screen,
/// and what the export then writes. Only the save picker is stood in for (the headless platform has none).
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ExportScreenTests
{
    [Fact]
    public Task TheMarkdownDialogShowsItsOwnOptionsAndItsSceneBreakTickReachesTheFile() => AnalyticsHeadless.Run(async () =>
    {
        // The shell is resolved from the app's own composition, so the export view model and its
        // dialog are wired as in the running app.
        var shell = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        // Both scenes are given the same folder path, so the export handles two consecutive scenes
        // and the scene break between them applies.
        var folder = new ManuscriptImportFolder(Guid.NewGuid(), "Part One");
        await shell.SwitchProjectForCompositionTestAsync(ManuscriptProjectFactory.Create(new MutationEvents(),
        [
            new("Arrival", "She came home at dusk.", []) { LibraryFolderPath = [folder] },
            new("Departure", "He left before dawn.", []) { LibraryFolderPath = [folder] },
        ]));
        var window = new Window { Width = 1200, Height = 800, DataContext = shell };
        // The resolver hands back this window, which lets the dialog be found later in
        // window.OwnedWindows.
        shell.WindowResolver = () => window;
        window.Show();
        string? written = null;
        // The captured content replaces the save picker; if nothing is saved, written stays null
        // and the final assertion fails.
        shell.Export.SaveDelegate = content => { written = content; return Task.CompletedTask; };
        // The clone is taken before the export, because the export keeps the options it used as
        // the new defaults.
        var settings = shell.Settings.Current.Clone();
        try
        {
            // Held as a task rather than awaited, because the command cannot finish until the
            // dialog is answered.
            var running = shell.Export.SaveCommand.ExecuteAsync(null);
            await Settle();
            var dialog = Assert.IsType<ExportOptionsWindow>(Assert.Single(window.OwnedWindows));
            Assert.Equal("Export Markdown", dialog.Title);
            // Only effectively visible boxes are listed, so an option that sits in the tree but is
            // hidden for Markdown counts as absent.
            var shown = dialog.GetVisualDescendants().OfType<CheckBox>().Where(box => box.IsEffectivelyVisible)
                .Select(box => (string)box.Content!).ToList();
            Assert.Contains("Add a break between scenes", shown);
            Assert.DoesNotContain("Create a linked HTML folder", shown);
            Assert.DoesNotContain("Include draft comments", shown);

            // With the break unticked, the two scene texts should be joined by a single blank line
            // and nothing else.
            dialog.GetVisualDescendants().OfType<CheckBox>().Single(box => (string)box.Content! == "Add a break between scenes").IsChecked = false;
            // The click event is raised directly on the button, without going through pointer
            // input.
            dialog.FindControl<Button>("ExportButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await running;
        }
        finally
        {
            // The export keeps its options as the writer's defaults; the user's are put back.
            shell.Settings.Apply(settings);
            window.Close();
        }

        // Line endings are normalised and the text is trimmed, so only the content is compared on
        // every platform.
        Assert.Equal("She came home at dusk.\n\nHe left before dawn.", written?.ReplaceLineEndings("\n").Trim());
    });

    [Fact]
    public Task AWordTickConfirmedWithNoSavedWordSettingsIsShownTickedNextTime() => AnalyticsHeadless.Run(async () =>
    {
        var shell = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        var folder = new ManuscriptImportFolder(Guid.NewGuid(), "Part One");
        await shell.SwitchProjectForCompositionTestAsync(ManuscriptProjectFactory.Create(new MutationEvents(),
        [
            new("Arrival", "She came home at dusk.", []) { LibraryFolderPath = [folder] },
        ]));
        var window = new Window { Width = 1200, Height = 800, DataContext = shell };
        shell.WindowResolver = () => window;
        window.Show();
        // The Word export writes nothing; this test checks only what the dialog shows on its next
        // opening.
        shell.Export.ExportDocxDelegate = _ => Task.CompletedTask;
        var settings = shell.Settings.Current.Clone();
        // A settings file that holds no Word section, as one written before any Word export.
        var noWord = settings.Clone();
        // The null-forgiving operator forces a missing Word section, so the dialog starts from its
        // fallback values, where comments are unticked (checked just below).
        noWord.ExportDefaults.Docx = null!;
        shell.Settings.Apply(noWord);
        // The box is looked up again on each call, because every export opens a new dialog.
        CheckBox Comments(Window dialog) => dialog.GetVisualDescendants().OfType<CheckBox>().Single(box => (string)box.Content! == "Include draft comments");
        try
        {
            var running = shell.Export.ExportDocxCommand.ExecuteAsync(null);
            await Settle();
            var dialog = Assert.IsType<ExportOptionsWindow>(Assert.Single(window.OwnedWindows));
            Assert.False(Comments(dialog).IsChecked);
            Comments(dialog).IsChecked = true;
            dialog.FindControl<Button>("ExportButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await running;

            running = shell.Export.ExportDocxCommand.ExecuteAsync(null);
            await Settle();
            dialog = Assert.IsType<ExportOptionsWindow>(Assert.Single(window.OwnedWindows));
            // The state is read before Cancel is pressed, and asserted only after the command has
            // ended. A failing assertion therefore never leaves the command waiting on an open
            // dialog.
            var shownTicked = Comments(dialog).IsChecked;
            dialog.FindControl<Button>("CancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await running;
            Assert.True(shownTicked);
        }
        finally
        {
            shell.Settings.Apply(settings);
            window.Close();
        }
    });

    /// <summary>
    /// Six rounds of running queued jobs, each followed by a 20 ms delay. That is roughly 120 ms in
    /// all, so continuations queued after a delay also get to run.
    /// </summary>
    private static async Task Settle()
    {
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
