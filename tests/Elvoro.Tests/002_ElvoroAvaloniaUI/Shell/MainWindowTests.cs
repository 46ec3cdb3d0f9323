using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>The main window behind the gate, with its real view model over the real services.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class MainWindowTests
{
    [Fact]
    public Task TheMainWindowOpensOnANewProjectAndShowsItsSections() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);

        Assert.False(shell.IsWarmingUp);
        Assert.False(shell.IsStartupLandingVisible);
        Assert.NotNull(shell.Library);
        window.Close();
    });
}
