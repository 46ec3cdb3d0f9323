using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Elvoro.AvaloniaUI;
using Elvoro.AppDomain.Export;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Shell;

/// <summary>Export-only: the unlicensed window opens a saved project and exports it.</summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class ExportOnlyTests
{
    [Fact]
    public Task TheExportOnlyWindowOpensAProjectAndExportsIt() => AnalyticsHeadless.Run(async () =>
    {
        var projectRoot = ShellHarness.TempFolder("Harbour Lights");
        await SaveNewNovelTo(projectRoot);

        var services = ShellHarness.Services();
        var gate = new ExportOnlyWindowViewModel(services.GetRequiredService<MainWindowViewModel>(),
            services.GetRequiredService<LicenseService>());
        var window = new ExportOnlyWindow(gate);
        window.Show();
        gate.Shell.OpenProjectRootChooserOverride = _ => Task.FromResult<string?>(projectRoot);
        var failures = new List<Exception>();
        gate.Shell.SqliteFailureReporter = failure => { failures.Add(failure); return Task.CompletedTask; };
        await gate.Shell.OpenProjectCommand.ExecuteAsync(null);
        Assert.True(failures.Count == 0, string.Join("\n", failures));
        Assert.Equal(Path.GetFullPath(projectRoot), gate.Shell.CurrentProjectRoot);
        await ShellHarness.Settle();

        Assert.False(gate.Shell.IsStartupLandingVisible);
        Assert.Equal(Path.GetFileName(projectRoot), gate.ProjectDisplayName);

        // The headless platform has no file picker and no options dialog: the writer's choice in the
        // dialog (a planning packet: the starter has no prose yet) is made here, and the exported Markdown
        // is written to the temp folder.
        var exported = Path.Combine(ShellHarness.TempFolder("export"), "Harbour Lights.md");
        Directory.CreateDirectory(Path.GetDirectoryName(exported)!);
        gate.Shell.Export.ChooseOptionsDelegate = _ =>
        {
            var export = gate.Shell.Export;
            export.SelectedProfile = export.ProfileChoices.First(choice => choice.Profile == ExportDocumentProfile.PlanningPacket);
            return Task.FromResult(true);
        };
        gate.Shell.Export.SaveDelegate = content => File.WriteAllTextAsync(exported, content);
        var settings = gate.Shell.Settings.Current.Clone();
        try
        {
            await gate.Shell.Export.SaveCommand.ExecuteAsync(null);
        }
        finally
        {
            // The export keeps its options as the writer's defaults; the user's are put back.
            gate.Shell.Settings.Apply(settings);
        }

        var text = File.ReadAllText(exported);
        Assert.Contains("Opening", text);
        Assert.Contains("Resolution", text);
        window.Close();
    });

    [Fact]
    public Task StartedWithAProjectFolderTheExportOnlyWindowShowsThatProject() => AnalyticsHeadless.Run(async () =>
    {
        var projectRoot = ShellHarness.TempFolder("Salt Road");
        await SaveNewNovelTo(projectRoot);
        var services = ShellHarness.Services();
        var licence = services.GetRequiredService<LicenseService>();
        var desktop = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };

        // As App does with the program's first argument once the gate says export only.
        typeof(App).GetMethod("ShowWindowForLicenseStatus", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [desktop, services, licence, projectRoot, await licence.EvaluateStartupAsync()]);
        var window = Assert.IsType<ExportOnlyWindow>(desktop.MainWindow);
        var gate = Assert.IsType<ExportOnlyWindowViewModel>(window.DataContext);
        await ShellHarness.Until(() => !gate.Shell.IsStartupLandingVisible);

        Assert.Equal(Path.GetFullPath(projectRoot), gate.Shell.CurrentProjectRoot);
        Assert.Equal(Path.GetFileName(projectRoot), gate.ProjectDisplayName);
        window.Close();
    });

    /// <summary>
    /// A Novel project made by the main window's view model, saved, and its store copied to
    /// <paramref name="projectRoot"/> (the saving shell keeps its own copy open and locked).
    /// </summary>
    internal static async Task SaveNewNovelTo(string projectRoot)
    {
        var shell = ShellHarness.Services().GetRequiredService<MainWindowViewModel>();
        var owner = new Window();
        owner.Show();
        shell.WindowResolver = () => owner;
        shell.StartupProjectPathOverride = "--new-project=1";
        await shell.TryReopenLastProjectAsync();
        var saved = ShellHarness.TempFolder("saved");
        Assert.True(await shell.SaveAsSqliteForTestAsync(saved, owner));
        Directory.CreateDirectory(projectRoot);
        File.Copy(Path.Combine(saved, "project.elvoro"), Path.Combine(projectRoot, "project.elvoro"));
        owner.Close();
    }
}
