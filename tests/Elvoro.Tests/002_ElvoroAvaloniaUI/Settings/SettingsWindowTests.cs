using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Stubs.LicenseServer;
using Elvoro.Tests.Analytics;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Elvoro.Tests.Settings;

/// <summary>
/// The Settings window as the main window opens it: the real services (the settings file in a temp
/// folder, not the user's), a Novel starter project, shown in the one headless session the 002 tests share.
/// </summary>
[Collection(AnalyticsHeadless.Name)]
public sealed class SettingsWindowTests
{
    [Fact]
    public Task PickingAThemeInAppearanceChangesTheAppsResources() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Appearance");
        // The theme picker is the selecting control whose ItemsSource is the view model's own
        // theme list.
        var picker = window.GetVisualDescendants().OfType<SelectingItemsControl>()
            .Single(control => ReferenceEquals(control.ItemsSource, vm.AvailableThemes));

        picker.SelectedItem = vm.AvailableThemes.Single(theme => theme.Name == "Dark");
        await Settle();
        // Dark's base background colour is read while Dark is active, to compare it with the
        // colour once Day is chosen.
        var dark = ThemeResources.TryColor("BaseBackgroundColor");
        picker.SelectedItem = vm.AvailableThemes.Single(theme => theme.Name == "Day");
        await Settle();

        Assert.Equal(AppThemeVariants.Day, Application.Current!.RequestedThemeVariant);
        Assert.NotNull(dark);
        Assert.NotEqual(dark, ThemeResources.TryColor("BaseBackgroundColor"));
        // Apply is what moves the chosen theme name into the service's current settings.
        Click(window, "Apply");
        Assert.Equal("Day", settings.Service.Current.ThemeName);
    });

    [Fact]
    public Task AWordAddedToThePersonalDictionaryIsSpelledRightAndKept() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Writing");
        // The checker rejects the word before the add, so the later true shows the add took
        // effect.
        Assert.False(settings.SpellChecker.IsCorrect("Vellmoorish"));

        // The word is added through the command. The test expects it in the checker, the current
        // settings, the listed rows and the file, with no Apply.
        vm.NewDictionaryWord = "Vellmoorish";
        vm.AddDictionaryWordCommand.Execute(null);
        await Settle();

        Assert.True(settings.SpellChecker.IsCorrect("Vellmoorish"));
        Assert.Contains("Vellmoorish", settings.Service.Current.UserDictionaryWords);
        Assert.Contains(vm.DictionaryWords, row => row.Word == "Vellmoorish");
        Assert.Contains("Vellmoorish", File.ReadAllText(settings.FilePath));
        window.Close();
    });

    [Fact]
    public Task AnUncheckedSectionIsStoredHiddenOnApply() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, _) = await Open(settings, "Sections");
        // The Map box is matched by the text of its TextBlock content. Single throws if none or
        // several match.
        var map = window.GetVisualDescendants().OfType<CheckBox>().Single(box => (box.Content as TextBlock)?.Text == "Map");

        map.IsChecked = false;
        await Settle();
        Click(window, "Apply");

        // Apply stores exactly the unchecked key and hides the window, so the test does not close
        // it.
        Assert.Equal(new[] { "Map" }, settings.Service.Current.ShellHiddenSections);
        Assert.False(window.IsVisible);
    });

    [Fact]
    public Task AShortcutIsStoredOnlyWhenItClashesWithNoOther() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Shortcuts");

        // Undo's gesture in lower case with spaces around it still counts as a clash, and Apply
        // returns false while the clash lasts.
        vm.RedoGesture = " " + vm.UndoGesture.ToLowerInvariant() + " ";
        Assert.True(vm.HasGestureConflict);
        Assert.True(vm.RedoGestureConflict);
        Assert.False(vm.Apply());

        // The padded gesture is stored trimmed, as "Ctrl+Shift+K".
        vm.RedoGesture = " Ctrl+Shift+K ";
        Assert.False(vm.HasGestureConflict);
        Click(window, "Apply");
        Assert.Equal("Ctrl+Shift+K", settings.Service.Current.RedoGesture);
    });

    [Fact]
    public Task TheShortcutsTabListsEachShortcutAndMarksAMalformedOneInvalid() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Shortcuts");
        var rows = window.GetVisualDescendants().OfType<KeyGestureRow>().ToList();
        // Thirteen KeyGestureRow controls, one per shortcut. This count must follow any shortcut
        // added or removed.
        Assert.Equal(13, rows.Count);
        var undo = rows.Single(row => row.Heading == "Undo");
        // The Undo row shows the view model's current gesture text.
        Assert.Contains(undo.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == vm.UndoGesture);

        // A hand-edited settings file can hold a key Avalonia does not know.
        vm.UndoGesture = "Ctrl+Banana";
        await Settle();

        // A gesture that doesn't parse is marked invalid and gets the same "conflict" class on its
        // field as a clash. It also blocks Apply.
        Assert.False(vm.UndoGestureValid);
        Assert.Contains(undo.GetVisualDescendants().OfType<Border>(), field => field.Classes.Contains("conflict"));
        Assert.False(vm.Apply());
        window.Close();
    });

    [Fact]
    public Task AShortcutRowRecordsThePressedKeys() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Shortcuts");
        var redo = window.GetVisualDescendants().OfType<KeyGestureRow>().Single(row => row.Heading == "Redo");
        var field = redo.GetVisualDescendants().OfType<Border>().First(border => border.Name == "Field");
        // The centre of the Field border, in window coordinates, is where the headless mouse
        // presses.
        var centre = field.TranslatePoint(new Point(field.Bounds.Width / 2, field.Bounds.Height / 2), window)!.Value;

        // A press and release on the field starts recording. The following key press with Ctrl and
        // Shift is recorded as "Ctrl+Shift+J".
        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, centre, Avalonia.Input.MouseButton.Left);
        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, centre, Avalonia.Input.MouseButton.Left);
        await Settle();
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.J, Avalonia.Input.RawInputModifiers.Control | Avalonia.Input.RawInputModifiers.Shift, Avalonia.Input.PhysicalKey.J, null);
        await Settle();

        Assert.Equal("Ctrl+Shift+J", vm.RedoGesture);
        window.Close();
    });

    [Fact]
    public Task GraphTuningPreviewsLiveAndIsKeptOnlyOnApply() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        // Collects every settings payload the service raises through Changed, including previews.
        var previews = new List<UserSettings>();
        settings.Service.Changed += previews.Add;
        var (window, vm) = await Open(settings, "Analysis");
        // The stored value is read before the change so both the preview and the kept value can be
        // compared with it.
        var stored = settings.Service.Current.GraphRepulsion;

        vm.GraphRepulsion = stored + 250;
        // Twelve rounds give about 240 ms of delay, 12 × 20 ms, which lets the debounced preview
        // fire.
        await Settle(rounds: 12);

        // The slider's preview arrives through the debouncer; the stored value waits for Apply.
        Assert.Contains(previews, preview => preview.GraphRepulsion == stored + 250);
        Assert.Equal(stored, settings.Service.Current.GraphRepulsion);
        Click(window, "Apply");
        Assert.Equal(stored + 250, settings.Service.Current.GraphRepulsion);
    });

    [Fact]
    public Task TheBackupFolderIsCheckedAsTypedAndStoredOnApply() => AnalyticsHeadless.Run(async () =>
    {
        using var settings = new TempSettings();
        var (window, vm) = await Open(settings, "Backups");
        // The backup box is the visible TextBox bound to the view model whose text is the current
        // BackupRoot.
        var box = window.GetVisualDescendants().OfType<TextBox>()
            .Single(text => text.IsEffectivelyVisible && ReferenceEquals(text.DataContext, vm) && text.Text == vm.BackupRoot);

        // A path that doesn't exist under the temp folder brings up a warning, and the temp folder
        // itself clears it.
        box.Text = Path.Combine(settings.Folder, "missing");
        await Settle();
        Assert.NotNull(vm.BackupRootValidationWarning);

        box.Text = settings.Folder;
        await Settle();
        Assert.Null(vm.BackupRootValidationWarning);
        Click(window, "Apply");
        Assert.Equal(settings.Folder, settings.Service.Current.BackupRoot);
    });

    [Fact]
    public Task TheLicenceTabShowsUnlicensedAndTheServerRefusesAnActivation() => AnalyticsHeadless.Run(async () =>
    {
        using var server = new StandIn();
        using var settings = new TempSettings(server.Url);
        var (window, vm) = await Open(settings, "License");
        Assert.Equal("Not activated", vm.LicenseSection.StatusText);
        Assert.Equal("No license key on file", vm.LicenseSection.MaskedKeyText);

        // The key-change window's own view model, as OnChangeLicenseKeyClicked opens it.
        var activation = new ActivationViewModel(settings.License) { LicenseKeyInput = "THRU-AAAAA-BBBBB-CCCCC-DDDDD" };
        await activation.ActivateCommand.ExecuteAsync(null);

        Assert.True(activation.StatusIsError);
        Assert.Contains("isn't recognized", activation.StatusMessage);
        vm.LicenseSection.Refresh();
        Assert.Equal("Not activated", vm.LicenseSection.StatusText);
        Assert.NotEqual(LicenseStartupStatus.Licensed, settings.License.EvaluateStartup());
        window.Close();
    });

    [Fact]
    public Task ABugReportIsSentToTheLicenceServerAndKeptThere() => AnalyticsHeadless.Run(async () =>
    {
        using var server = new StandIn();
        using var settings = new TempSettings(server.Url);
        var (window, vm) = await Open(settings, "Bug report");
        var report = vm.BugReportSection;
        // Submit can't run while the report is empty.
        Assert.False(report.SubmitCommand.CanExecute(null));

        report.Summary = "The corkboard froze";
        report.Section = "Corkboard";
        await report.SubmitCommand.ExecuteAsync(null);

        Assert.StartsWith("Report sent.", report.StatusText);
        Assert.Empty(report.Summary);
        var kept = Assert.Single(Directory.GetFiles(server.Folder));
        Assert.Contains("The corkboard froze", File.ReadAllText(kept));
        window.Close();
    });

    /// <summary>
    /// Opens the Settings window on the named tab and returns it with its view model cast from
    /// DataContext. The project and the window get the same MutationEvents instance. The assert
    /// needs the tab string to equal a TabItem header exactly.
    /// </summary>
    private static async Task<(SettingsWindow Window, SettingsViewModel Vm)> Open(TempSettings settings, string tab)
    {
        var services = settings.Services;
        var mutationEvents = new MutationEvents();
        var project = ProjectManager.CreateWithStarterContent(mutationEvents, ProjectTemplate.Novel);
        var window = new SettingsWindow(project, settings.Service, services.GetRequiredService<IThemeService>(), mutationEvents,
            settings.SpellChecker, settings.License, services.GetRequiredService<ProjectLifecycleService>(), tab);
        window.Show();
        await Settle();
        var tabs = window.GetVisualDescendants().OfType<TabControl>().First();
        Assert.Equal(tab, (tabs.SelectedItem as TabItem)?.Header);
        return (window, (SettingsViewModel)window.DataContext!);
    }

    /// <summary>
    /// Raises Click on the only button whose Content is exactly that string, with no pointer input.
    /// Single throws on no match or on duplicates.
    /// </summary>
    private static void Click(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Each round runs queued dispatcher jobs and then waits 20 ms, so the default six rounds come
    /// to about 120 ms.
    /// </summary>
    private static async Task Settle(int rounds = 6)
    {
        for (var i = 0; i < rounds; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>The real services, with the settings file in a temp folder and the licence client on the given server.</summary>
    private sealed class TempSettings : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory gives each instance its own folder under the temp path.
        /// </summary>
        public TempSettings(string? licenseServer = null)
        {
            Folder = Directory.CreateTempSubdirectory("elvoro-settings-").FullName;
            FilePath = Path.Combine(Folder, "settings.json");
            Service = new UserSettingsService(FilePath);
            SpellChecker = SpellCheckerFactory.Create(Service);
            // The server variable is set only while the provider is built and LicenseService
            // resolved. The earlier value is put back in finally, even if building throws. With no
            // server given, it holds a fixed loopback URL.
            var previous = Environment.GetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable);
            Environment.SetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable, licenseServer ?? "http://127.0.0.1:9/");
            try
            {
                Services = AppServices.BuildAppProvider();
                License = Services.GetRequiredService<LicenseService>();
            }
            finally
            {
                Environment.SetEnvironmentVariable(LicenseClient.ServerBaseUrlEnvironmentVariable, previous);
            }
        }

        public string Folder { get; }
        public string FilePath { get; }
        public UserSettingsService Service { get; }
        public ISpellChecker SpellChecker { get; }
        public IServiceProvider Services { get; }
        public LicenseService License { get; }

        /// <summary>
        /// Deletes the temp folder with settings.json and anything else written there.
        /// </summary>
        public void Dispose() => Directory.Delete(Folder, recursive: true);
    }

    /// <summary>The licence server stand-in on a free loopback port, keeping bug reports in a temp folder.</summary>
    private sealed class StandIn : IDisposable
    {
        private readonly LicenseServerStandIn _server;

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // A GUID in "N" form, 32 hex digits with no hyphens, keeps the folder name unique.
            Folder = Path.Combine(Path.GetTempPath(), "elvoro-bug-reports-" + Guid.NewGuid().ToString("N"));
            _server = new LicenseServerStandIn(port, Folder);
            _server.Start();
        }

        public string Folder { get; }
        public string Url => _server.BaseUrl;

        public void Dispose()
        {
            _server.Dispose();
            // The folder may not exist if no report was written, so Delete runs only when it does.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, recursive: true);
        }
    }
}
