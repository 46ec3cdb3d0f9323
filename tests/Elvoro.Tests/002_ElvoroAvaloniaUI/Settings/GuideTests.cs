/*
 * Opens the desktop guide in the main window and walks its guided tour with Next until the guide
 * closes, over the real services and view model. The loop logs each chapter the first time the
 * tour reaches it, counts the steps shown and collects every section the shell shows along the
 * way. It then checks the chapter order, the step count against the guide's own chapters, and that
 * the tour showed both Library and Analytics. Settle pumps queued UI work between actions so that
 * bindings and layout catch up.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Settings;

/// <summary>
/// The product guide and the guided tour in the main window as the program builds it: the real
/// services, <see cref="MainWindow"/> with its real view model, in the shared headless session.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class GuideTests
{
    [Fact]
    public Task TheGuideOpensAtTheShownSectionAndTheTourStepsThroughEveryChapter() => AnalyticsHeadless.Run(async () =>
    {
        // Builds a provider here that no other test shares.
        var services = AppServices.BuildAppProvider();
        var shell = services.GetRequiredService<MainWindowViewModel>();
        // A fixed size gives the headless window real bounds to lay out the guide in.
        var window = new MainWindow(services.GetRequiredService<IThemeService>()) { DataContext = shell, Width = 1400, Height = 900 };
        window.Show();
        await Settle();
        var guide = shell.DesktopGuide;

        shell.OpenDesktopGuideCommand.Execute(null);
        await Settle();
        Assert.True(guide.IsOpen);
        Assert.True(guide.IsBrowsingTopics);
        // IsEffectivelyVisible is true only when the host and every ancestor are visible.
        Assert.Contains(window.GetVisualDescendants().OfType<DesktopGuidedTourHost>(), host => host.IsEffectivelyVisible);

        await guide.StartTourCommand.ExecuteAsync(null);
        // The first step counts as one. Chapters records each chapter id when the tour enters it,
        // so a return to an earlier chapter would show up as an extra entry.
        var chapters = new List<string> { guide.CurrentChapter.Id };
        var sections = new HashSet<string> { shell.ActiveSection };
        var steps = 1;
        // The 500-step cap ends the loop if Next never closes the guide. The IsOpen assert below
        // then fails.
        while (guide.IsOpen && steps < 500)
        {
            await guide.MoveNextCommand.ExecuteAsync(null);
            // Runs queued UI work, such as a section change, before ActiveSection is read.
            Dispatcher.UIThread.RunJobs();
            // The Next that closes the guide is not counted. For example, chapters of 3 and 4
            // steps give steps 7.
            if (!guide.IsOpen)
                break;
            steps++;
            if (chapters[^1] != guide.CurrentChapter.Id)
                chapters.Add(guide.CurrentChapter.Id);
            sections.Add(shell.ActiveSection);
        }

        // Next on the last step closes the tour, after every chapter in order.
        Assert.False(guide.IsOpen);
        Assert.Equal(guide.Chapters.Select(chapter => chapter.Id), chapters);
        Assert.Equal(guide.Chapters.Sum(chapter => chapter.Steps.Count), steps);
        Assert.Contains("Library", sections);
        Assert.Contains("Analytics", sections);
        window.Close();
    });

    private static async Task Settle(int rounds = 6)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }
}
