/*
 * When the main window opens with a MainWindowViewModel, it reopens the last project, warms the
 * sections, holds the splash for at least MinimumSplashDuration, clears the warm-up flag and
 * starts session tracking. The reopen, warm-up and tracking steps are each wrapped so that a
 * failure in one does not stop the later ones. ResetAnalyticsEntryStateAsync snapshots the
 * analytics tab indices into AnalyticsTabState, shows each analytics pane and sub-tab in turn,
 * then restores the snapshot.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindow : Window, Elvoro.AvaloniaUI.Interactivity.IDockEdgeHintHost
{
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        if (DataContext is MainWindowViewModel vm)
        {
            // The delay starts before the startup work, so the two overlap: a 1.5 s minimum with 1
            // s of work waits 0.5 s more.
            Task minSpl = System.Threading.Tasks.Task.Delay(MinimumSplashDuration);
            // Any exception from reopening is swallowed so that warm-up still runs.
            try { await vm.TryReopenLastProjectAsync(); }
            catch { }
            try { await WarmSectionsAsync(vm); }
            catch (System.Exception ex)
            {
                // Only the exception type name is logged, not its message.
                Log.LogWarning("Section warm-up failed during startup ({ExceptionType}); continuing without it",
                    ex.GetType().Name);
            }
            await minSpl;
            // This is cleared only after both the startup work and the minimum delay have
            // finished.
            vm.IsWarmingUp = false;
            try { vm.StartSessionTracking(); }
            catch (System.Exception ex)
            {
                Log.LogWarning("Usage-session tracking failed to start ({ExceptionType})", ex.GetType().Name);
            }
        }
    }

    private async Task ResetAnalyticsEntryStateAsync(MainWindowViewModel vm)
    {
        Elvoro.AvaloniaUI.Analytics.ViewModels.AnalyticsViewModel analytics = vm.Analytics;
        // The snapshot is taken first because the loops below overwrite these indices.
        MainWindow.AnalyticsTabState analyticsTabState = new MainWindow.AnalyticsTabState(analytics.ActiveSectionIndex, analytics.ActiveArcsTabIndex, analytics.ActivePresenceTabIndex, analytics.ActiveTimelinesTabIndex, analytics.ActiveOutcomesTabIndex, analytics.ActiveManuscriptTabIndex, analytics.CoveragePane.ActiveDetailsTabIndex);
        vm.ActiveSection = "Analytics";
        try
        {
            await MainWindow.ShowAnalyticsPaneAsync(analytics, 0);
            for (int i = 0; i < 4; i++)
            {
                await MainWindow.ShowAnalyticsPaneAsync(analytics, 1, i);
            }
            for (int j = 0; j < 2; j++)
            {
                await MainWindow.ShowAnalyticsPaneAsync(analytics, 2, null, j);
            }
            await MainWindow.ShowAnalyticsPaneAsync(analytics, 3, null, null, 0);
            for (int k = 0; k < 3; k++)
            {
                await MainWindow.ShowAnalyticsPaneAsync(analytics, 3, null, null, 1, k);
            }
            await MainWindow.ShowAnalyticsPaneAsync(analytics, 3, null, null, 2);
            for (int l = 0; l < 5; l++)
            {
                // The details tab is set on the pane itself before each call, since this call
                // passes no sub-tab index for it.
                analytics.CoveragePane.ActiveDetailsTabIndex = l;
                await MainWindow.ShowAnalyticsPaneAsync(analytics, 4);
            }
            for (int m = 0; m < 3; m++)
            {
                await MainWindow.ShowAnalyticsPaneAsync(analytics, 5, null, null, null, null, m);
            }
        }
        finally
        {
            // This runs in finally, so the user's tabs come back even if a pane fails; the section
            // index is restored last.
            analytics.ActiveArcsTabIndex = analyticsTabState.Arcs;
            analytics.ActivePresenceTabIndex = analyticsTabState.Presence;
            analytics.ActiveTimelinesTabIndex = analyticsTabState.Timelines;
            analytics.ActiveOutcomesTabIndex = analyticsTabState.Outcomes;
            analytics.ActiveManuscriptTabIndex = analyticsTabState.Manuscript;
            analytics.CoveragePane.ActiveDetailsTabIndex = analyticsTabState.Details;
            analytics.ActiveSectionIndex = analyticsTabState.Section;
            await MainWindow.YieldForStartupLayoutAsync();
        }
    }

    private readonly record struct AnalyticsTabState(int Section, int Arcs, int Presence, int Timelines, int Outcomes, int Manuscript, int Details);
}
