using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>Move, reorder and hide sections: the sidebar list as the settings order and hide it.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class SectionNavigationTests
{
    [Fact]
    public Task ADraggedSectionKeepsItsPlaceAndAHiddenOneLeavesTheSidebar() => AnalyticsHeadless.Run(async () =>
    {
        var shell = ShellHarness.Services().GetRequiredService<MainWindowViewModel>();
        var saved = shell.Settings.Current.Clone();
        try
        {
            var reset = saved.Clone();
            reset.ShellNavigationOrder = [];
            reset.ShellHiddenSections = [];
            shell.Settings.Apply(reset);
            Guid Id(string key) => shell.SectionNavigationItems.Single(item => item.Key == key).Id;

            // Map dragged above Workspace.
            Assert.True(shell.SectionNavigationReorderTarget.Reorder([Id("Map")], Id("Workspace"), ReorderPlacement.Before));
            Assert.Equal("Map", shell.SectionNavigationItems[0].Key);
            // The order is kept: a new window lists Map first.
            var next = ShellHarness.Services().GetRequiredService<MainWindowViewModel>();
            Assert.Equal(shell.SectionNavigationItems.Select(item => item.Key), next.SectionNavigationItems.Select(item => item.Key));

            // The shown section, hidden in Settings, gives way to the first visible one.
            shell.NavigateToSection("Corkboard");
            var hide = shell.Settings.Current.Clone();
            hide.ShellHiddenSections = ["Corkboard"];
            shell.Settings.Apply(hide);
            Assert.DoesNotContain(shell.SectionNavigationItems, item => item.Key == "Corkboard");
            Assert.Equal("Map", shell.ActiveSection);
        }
        finally
        {
            shell.Settings.Apply(saved);
        }
        await Task.CompletedTask;
    });
}
