/*
 * Drives the real main window from ShellHarness in a headless session and checks its visual tree
 * against the view model after each change. Each test opens the window, waits for IsWarmingUp to
 * clear, closes the desktop guide, then changes the shell through its commands and properties.
 * Before each assertion, the local Settle runs dispatcher jobs and captures a rendered frame so
 * that visibility and realized items are current. Both tests close the window at the end.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Library.Views.SceneEditor.Docking;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Core.Ids;
using Elvoro.Tests.Analytics;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>The main window shows what its view model says: title, one section, the docked editor, the guide, toasts, the File menu.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ShellViewTests
{
    [Fact]
    public Task TheWindowShowsOneSectionTheDockedSceneOnlyWhenOpenAndTheGuideOnlyWhenOpen() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);
        // Closing the guide here lets the later checks see it hidden first and then shown by
        // OpenDesktopGuideCommand.
        await shell.DesktopGuide.CloseCommand.ExecuteAsync(null);
        var root = ShellHarness.TempFolder("titled");
        // The override hands Save As a fresh temp folder instead of a picker, so the expected
        // title is "Elvoro · " followed by that folder's generated name.
        shell.SaveAsRootChooserOverride = _ => Task.FromResult<string?>(root);
        await shell.SaveAsCommand.ExecuteAsync(null);
        Assert.Equal("Elvoro · " + Path.GetFileName(root), window.Title);

        // The section hosts are found as the only Grid with ZIndex 3; Single throws if none or
        // several match.
        var views = window.GetVisualDescendants().OfType<Grid>().Single(grid => grid.ZIndex == 3);
        shell.NavigateToSection("Map");
        await Settle(window);
        // After navigating to Map, only the fourth of the eight hosts (index 3) is visible.
        Assert.Equal([false, false, false, true, false, false, false, false], views.Children.Select(host => host.IsVisible));

        var editor = window.GetVisualDescendants().OfType<DockedSceneEditorHost>().Single();
        Assert.False(editor.IsEffectivelyVisible);
        // The scene id comes from a Quick Open search for "Rising"; First throws if no Scene
        // result matches, and Quick Open is closed before the edit session opens the scene.
        shell.TryOpenQuickOpen();
        shell.QuickOpenQuery = "Rising";
        var scene = shell.QuickOpenResults.First(result => result.Kind == Elvoro.AvaloniaUI.Shell.QuickOpen.QuickOpenResultKind.Scene);
        shell.CloseQuickOpen();
        shell.EditSession.Open(new SceneId(scene.Id));
        await Settle(window);
        Assert.True(editor.IsEffectivelyVisible);

        var guide = window.GetVisualDescendants().OfType<DesktopGuidedTourHost>().Single();
        Assert.False(guide.IsVisible);
        shell.OpenDesktopGuideCommand.Execute(null);
        await Settle(window);
        var parts = ((Grid)guide.Content!).Children;
        // A part counts as shown only while the guide host is visible as well, so [true, false]
        // means the host is up with its first part, and after StartTour it shows the second part
        // instead.
        Assert.Equal([true, false], parts.Select(part => guide.IsVisible && part.IsVisible));
        await shell.DesktopGuide.StartTourCommand.ExecuteAsync(null);
        await Settle(window);
        Assert.Equal([false, true], parts.Select(part => guide.IsVisible && part.IsVisible));

        shell.StatusNotifications.Notify("Saved for the test");
        await Settle(window);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Saved for the test" && text.IsEffectivelyVisible);
        window.Close();
    });

    [Fact]
    public Task TheFileMenuOffersTheDocumentExportsAndTheRecentProjects() => AnalyticsHeadless.Run(async () =>
    {
        var (window, shell) = await ShellHarness.OpenMainWindow("--new-project=1");
        await ShellHarness.Until(() => !shell.IsWarmingUp);
        await shell.DesktopGuide.CloseCommand.ExecuteAsync(null);
        shell.SaveAsRootChooserOverride = _ => Task.FromResult<string?>(ShellHarness.TempFolder("recent"));
        await shell.SaveAsCommand.ExecuteAsync(null);

        // The File button is found by its "ribbon-file" class, and its flyout must be shown before
        // its items are read.
        var file = window.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("ribbon-file"));
        file.Flyout!.ShowAt(file);
        await Settle(window);
        var items = ((MenuFlyout)file.Flyout).Items.OfType<MenuItem>().ToList();
        var export = items.Single(item => (string?)item.Header == "Export");
        // The comparison is ordered, so the Export submenu must list these six commands in exactly
        // this sequence.
        Assert.Equal(
            new object[] { shell.Export.SaveCommand, shell.Export.ExportDocxCommand, shell.Export.ExportFountainCommand,
                shell.Export.ExportScrivenerTransferCommand, shell.Export.ExportProjectWebsiteCommand, shell.Export.CopyToClipboardCommand },
            export.Items.OfType<MenuItem>().Select(item => item.Command));

        var recent = items.Single(item => (string?)item.Header == "Open Recent");
        // The submenu is opened so that its item containers are realized; GetRealizedContainers
        // returns only the containers that already exist.
        recent.Open();
        await Settle(window);
        var entries = recent.GetRealizedContainers().OfType<MenuItem>().ToList();
        Assert.Equal(shell.RecentFiles.Select(item => item.OpenCommand), entries.Select(item => item.Command));
        // Without this check, the ordered equality above would also pass on two empty lists.
        Assert.NotEmpty(entries);
        window.Close();
    });

    /// <summary>
    /// Runs the harness's six dispatcher rounds, then renders one headless frame so that layout and
    /// visibility reflect the latest changes.
    /// </summary>
    private static async Task Settle(Window window)
    {
        await ShellHarness.Settle();
        window.CaptureRenderedFrame();
    }
}
