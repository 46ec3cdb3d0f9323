/*
 * Runs the whole beta-reading exchange through two separately built main-window view models in the
 * shared headless session. The author saves a project, adds a sheet question and publishes a
 * reader package. The reader opens that package in the Review tab, comments, fills in a name and
 * an answer on Overall, and exports the reply through a delegate that writes the bytes to the temp
 * folder. The author then imports that file into a new feedback group and finds the comment under
 * the Arrival scene, and every missing-member binding warning logged along the way must name
 * MainWindowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.BetaReading;

/// <summary>
/// Reviewing someone else's package from the screen: the reader opens it in the Review tab, reads a scene,
/// comments in the Feedback panel, answers and saves from Overall; the author imports the reply through the
/// import dialog and reads the comment. Only the platform's file pickers are stood in for.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ReviewScreenTests
{
    [Fact]
    public Task AReaderReviewsFromTheScreenAndTheAuthorReadsTheComment() => AnalyticsHeadless.Run(async () =>
    {
        // The logger sink is replaced for the whole run so that missing-member warnings can be
        // checked at the end.
        var sink = new BindingWarnings();
        Logger.Sink = sink;
        var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"elvoro-review-{Guid.NewGuid():N}")).FullName;
        var author = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        await author.SwitchProjectForCompositionTestAsync(ManuscriptProjectFactory.Create(new MutationEvents(),
            [new("Arrival", "She came home at dusk.", []), new("Departure", "He left before dawn.", [])]));
        var authorWindow = Show(author);
        // The project is saved as Story in the temp folder, and the package is then published
        // beside it as Story.thrv.
        Assert.True(await author.SaveAsSqliteForTestAsync(Path.Combine(temp, "Story"), authorWindow));
        author.BetaReading!.OnActivated();
        author.BetaReading.AddSheetQuestionCommand.Execute(null);
        author.BetaReading.SheetQuestions.Single().Prompt = "Who did you trust?";
        var package = Path.Combine(temp, "Story.thrv");
        await author.PublishReaderPackageArtifactForTestAsync(package);

        var reader = AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();
        var beta = reader.BetaReading!;
        var window = Show(reader);
        beta.OnActivated();
        beta.SelectedTab = BetaReadingTab.Review;
        await Settle();
        string? saved = null;
        // The delegates are set before the button is pressed. The project picker returns the
        // package path, and the export delegate writes the bytes and records the path in saved,
        // which the later Until call polls.
        beta.ReviewProjectPickerDelegate = () => Task.FromResult<string?>(package);
        beta.ReviewerExportDelegate = async (bytes, name) =>
        {
            saved = Path.Combine(temp, name);
            await File.WriteAllBytesAsync(saved, bytes);
            return saved;
        };
        // Until then polls for up to ten seconds until the review project is open.
        Press(Visible<Button>(window).Single(button => button.Content as string == "Choose project…"));
        await Until(() => beta.HasReviewProject);
        await Settle();
        Assert.True(beta.HasReviewProject, beta.ReviewStatus);
        var surface = Visible<BetaReviewSurfaceView>(window).Single();
        Assert.Equal("She came home at dusk.", surface.ManuscriptForTests.Document.Text);

        // The split switch opens the Feedback panel beside the prose (unless the reader's settings keep it
        // open); the comment is typed there.
        var settings = reader.Settings.Current.Clone();
        if (beta.ReviewPanels.Layout != EditorPanelLayout.GridSplit)
            Press(Visible<ToggleButton>(window).Single(toggle => toggle.Name == "PartSplitLayoutToggle"));
        await Settle();
        // The switch is remembered as the reader's; their settings are put back.
        reader.Settings.Apply(settings);
        Visible<TextBox>(window).Single(box => box.PlaceholderText == "What worked, what confused you, or what changed here?").Text = "The ending landed.";
        Press(Visible<ToggleButton>(window).Single(toggle => toggle.Name == "PartOverallModeButton"));
        await Settle();
        Visible<TextBox>(window).Single(box => box.PlaceholderText == "Your name").Text = "Ada";
        Visible<TextBox>(window).Single(box => box.PlaceholderText == "Your answer").Text = "The ferryman.";
        await Settle();
        // The blank-name warning must be gone once a name is typed, before the export button is
        // pressed.
        Assert.DoesNotContain(Visible<TextBlock>(window), text => text.Text == "Your name is still blank.");
        Press(Visible<Button>(window).Single(button => button.Command == beta.ExportReviewResponsesCommand));
        await Until(() => saved is not null);
        window.Close();

        var authorBeta = author.BetaReading;
        authorBeta.SelectedTab = BetaReadingTab.Groups;
        await Settle();
        authorBeta.CreateFeedbackGroupCommand.Execute(null);
        // The import delegate returns the saved reply by name and path. The import command then
        // opens a window owned by the author window, and pressing its ImportButton lets the
        // awaited command finish.
        authorBeta.ImportDelegate = () => Task.FromResult<IReadOnlyList<BetaFeedbackImportFile>>([new(Path.GetFileName(saved!), saved!)]);
        var importing = authorBeta.ImportCommand.ExecuteAsync(null);
        await Until(() => authorWindow.OwnedWindows.Count > 0);
        Press(authorWindow.OwnedWindows.Single().FindControl<Button>("ImportButton")!);
        await importing;
        authorBeta.SelectedTab = BetaReadingTab.Results;
        var comments = authorBeta.Pages.OfType<BetaCommentsPageVm>().Single();
        authorBeta.ActivePage = comments;
        await Settle();
        // Selecting the Arrival node in the comments tree shows that scene's comments, where the
        // typed comment must appear.
        Visible<TreeView>(authorWindow).Single().SelectedItem = comments.Nodes.Single(node => node.Title == "Arrival");
        await Settle();
        Assert.Contains(Visible<TextBlock>(authorWindow), text => text.Text == "The ending landed.");
        // The key-points page is only shown, not asserted, so that its bindings load and any
        // missing members are caught by the final check.
        authorBeta.ActivePage = authorBeta.Pages.OfType<BetaKeyPointsPageVm>().Single();
        await Settle();
        authorWindow.Close();

        // What these screens bind resolves.
        Assert.DoesNotContain(sink.MissingMembers, line => !line.Contains("MainWindowViewModel'"));
        // Deleting the temp folder can fail while a file is still held open; that IOException is
        // ignored.
        try { Directory.Delete(temp, recursive: true); }
        catch (IOException) { }
    });

    private static Window Show(MainWindowViewModel shell)
    {
        var window = new Window { Width = 1400, Height = 900, DataContext = shell, Content = new BetaReadingView { DataContext = shell.BetaReading } };
        // WindowResolver returns this window, which the view model uses as the host for the
        // windows it opens.
        shell.WindowResolver = () => window;
        window.Show();
        return window;
    }

    /// <summary>A press: the button's command where it has one, else its Click handlers.</summary>
    private static void Press(Button button)
    {
        if (button.Command is { } command)
            command.Execute(button.CommandParameter);
        else
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    private static IEnumerable<T> Visible<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible).ToList();

    private static async Task Until(Func<bool> done)
    {
        // Repeats Settle until the condition holds or ten seconds pass. It returns in either case,
        // so callers assert the condition afterwards.
        var stop = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < stop)
            await Settle();
    }

    private static async Task Settle()
    {
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
