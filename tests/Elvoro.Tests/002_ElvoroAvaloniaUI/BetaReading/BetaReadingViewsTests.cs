using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.Views;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.BetaReading;

/// <summary>
/// The Beta Reading section as the program builds it: the real services, the main window's view model and
/// its Beta Reading view model, shown in a headless window (the one headless session the 002 tests share).
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class BetaReadingViewsTests
{
    [Fact]
    public Task EachTabShowsItsViewOnTheSectionViewModel() => AnalyticsHeadless.Run(async () =>
    {
        var sink = new BindingWarnings();
        Logger.Sink = sink;
        var shell = NewShell();
        var beta = shell.BetaReading!;
        // As the main window hosts it: the window on the shell, the section on its own view model.
        var window = Show(new BetaReadingView { DataContext = beta }, shell);
        beta.OnActivated();

        var shown = new (BetaReadingTab Tab, Func<Control?> View)[]
        {
            (BetaReadingTab.Sheets, () => Find<SendToReadersView>(window)),
            (BetaReadingTab.Groups, () => Find<FeedbackGroupsView>(window)),
            (BetaReadingTab.Results, () => Find<ResultsView>(window)),
            (BetaReadingTab.Review, () => Find<ReviewView>(window)),
        };
        foreach (var (tab, view) in shown)
        {
            beta.SelectedTab = tab;
            await Settle(window);
            var control = view();
            Assert.NotNull(control);
            Assert.Same(beta, control!.DataContext);
        }

        window.Close();
        // Every path the section's markup and code-built views bind resolves on the section view model; the
        // review's focus surface reads the shell's renderer only from the host the review view hands it.
        Assert.DoesNotContain(sink.MissingMembers, line => line.Contains("BetaReadingViewModel'"));
    });

    [Fact]
    public Task AQuestionAddedToTheSheetIsWrittenFromItsRow() => AnalyticsHeadless.Run(async () =>
    {
        var shell = NewShell();
        var beta = shell.BetaReading!;
        var window = Show(new BetaReadingView { DataContext = beta }, shell);
        beta.OnActivated();
        beta.SelectedTab = BetaReadingTab.Sheets;
        beta.AddSheetQuestionCommand.Execute(null);
        await Settle(window);

        var prompt = window.GetVisualDescendants().OfType<TextBox>()
            .Single(box => box.IsEffectivelyVisible && box.PlaceholderText == "What do you want to ask?");
        prompt.Text = "Who did you trust?";
        await Settle(window);

        Assert.Equal("Who did you trust?", Assert.Single(beta.SheetQuestions).Prompt);
        window.Close();
    });

    [Fact]
    public void AMetricChartRebuiltKeepsTheAxisLayersTheAuthorHid()
    {
        // The rebuilt chart takes over the view state the page keeps for it.
        var state = new BetaChartViewState();
        BetaMetricChartViewModel Chart() => new("Tension", [], [], [], [], [new("Act I", 0, 3, 0), new("Chapter 1", 0, 1, 1), new("Scene 1", 0, 0, 2)]);
        var first = Chart();
        first.AdoptViewState(state);
        first.AxisLayerChoices[0].IsChecked = false;
        first.AxisLayerChoices[2].IsChecked = false;

        var rebuilt = Chart();
        rebuilt.AdoptViewState(state);
        Assert.Equal([1], rebuilt.AxisGroups.Select(group => group.Depth));
    }

    private static MainWindowViewModel NewShell() =>
        AppServices.BuildAppProvider().GetRequiredService<MainWindowViewModel>();

    private static Window Show(Control content, MainWindowViewModel shell)
    {
        var window = new Window { Width = 1400, Height = 900, DataContext = shell, Content = content };
        window.Show();
        return window;
    }

    private static T? Find<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().FirstOrDefault(control => control.IsEffectivelyVisible);

    private static async Task Settle(Window window)
    {
        for (var i = 0; i < 6; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        window.CaptureRenderedFrame();
    }
}
