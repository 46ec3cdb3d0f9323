/*
 * Hosts the Settings dialog as a single live instance. OpenOrFocus either re-tabs and activates
 * the window held in _openInstance, or creates, registers and shows a new one. All edits go
 * through _viewModel. Apply commits only after its checks pass and the view model's Apply returns
 * true, and it sets _committed before closing so that OnClosing keeps the changes. Otherwise
 * OnClosing reverts them, and it always tears the view model down. The license, backup-folder and
 * dictionary-import buttons run through RunGuardedAsync, which logs failures and shows a warning
 * dialog instead of letting exceptions escape async void handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using FluentAvalonia.UI.Windowing;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Text.Spelling;

namespace Elvoro.AvaloniaUI.Settings;

public sealed partial class SettingsWindow : Window
{
    private static readonly ILogger<SettingsWindow> Log = AppLogging.CreateLoggerSafe<SettingsWindow>();
    /// <summary>
    /// Filter for the dictionary import picker, which offers only *.txt files.
    /// </summary>
    private static readonly FilePickerFileType PlainTextFileType = new("Plain text")
    {
        Patterns = new[] { "*.txt" },
    };

    /// <summary>Opens Settings at the given tab, or focuses the one already open.</summary>
    public static void OpenOrFocus(
        Window owner,
        ProjectManager project,
        ISettingsService settings,
        IThemeService themeService,
        IMutationEvents mutationEvents,
        ISpellChecker spellChecker,
        LicenseService licenseService,
        ProjectLifecycleService projectLifecycle,
        string? initialTabHeader = null,
        IStatusNotificationService? statusNotifications = null)
    {
        // A missing owner silently opens nothing, while a missing project is treated as a caller
        // error and throws.
        if (owner is null)
            return;
        if (project is null)
            throw new ArgumentNullException(nameof(project));

        if (_openInstance is not null)
        {
            // Re-tab the live instance to wherever this invocation points; never stack
            // a second settings surface.
            _openInstance.SelectInitialTab(initialTabHeader);
            _openInstance.Activate();
            return;
        }

        SettingsWindow window = new(
            project, settings, themeService, mutationEvents, spellChecker, licenseService, projectLifecycle,
            initialTabHeader, statusNotifications);
        _openInstance = window;
        // The slot is cleared only while it still holds this window. CloseOpenInstance may already
        // have emptied it, or a newer window may occupy it, and that window must stay registered.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_openInstance, window))
                _openInstance = null;
        };
        window.Show(owner);
    }

    /// <summary>Closes a live Settings window, if any.</summary>
    internal static void CloseOpenInstance()
    {
        SettingsWindow? instance = _openInstance;
        if (instance is null)
            return;
        // The slot is emptied before Close, so an OpenOrFocus call made while this window is
        // closing builds a fresh window instead of re-tabbing the closing one.
        _openInstance = null;
        instance.Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Any close that did not come through a successful Apply, including Cancel and the
        // title-bar close button, discards pending edits.
        if (!_committed)
            _viewModel.Revert();

        _viewModel.Teardown();
    }

    private void OnApplyClicked(object? sender, RoutedEventArgs e)
    {
        // Each failed validation returns without feedback here and leaves the window open so the
        // user can correct the input.
        if (!_viewModel.UndoGestureValid || !_viewModel.RedoGestureValid)
            return;
        if (_viewModel.HasGestureConflict)
            return;
        if (!_viewModel.HasVisibleShellSection)
            return;

        // A failed Apply leaves _committed false, so a later close still reverts.
        if (!_viewModel.Apply())
            return;

        // This must be set before Close, because Close runs OnClosing, which reads the flag to
        // choose between keeping and reverting the edits.
        _committed = true;
        Close();
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void OnChangeLicenseKeyClicked(object? sender, RoutedEventArgs e)
    {
        await RunGuardedAsync(
                () => _viewModel.LicenseSection.ChangeLicenseKeyAsync(this),
                "change license key")
            .ConfigureAwait(true);
    }

    private async void OnDeactivateMachineClicked(object? sender, RoutedEventArgs e)
    {
        await RunGuardedAsync(
                () => _viewModel.LicenseSection.DeactivateThisMachineAsync(this),
                "deactivate machine")
            .ConfigureAwait(true);
    }

    private async void OnBrowseBackupFolderClicked(object? sender, RoutedEventArgs e)
    {
        await RunGuardedAsync(
            async () =>
            {
                IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title = "Choose Backup Folder",
                        AllowMultiple = false,
                    }).ConfigureAwait(true);
                // A cancelled picker yields an empty list and leaves BackupRoot unchanged.
                if (folders.Count == 0)
                    return;
                // Folders without a local file-system path return null and are ignored.
                string? localPath = folders[0].TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(localPath))
                    return;
                // The path is normalized to an absolute form before it is stored.
                _viewModel.BackupRoot = System.IO.Path.GetFullPath(localPath);
            },
            "choose backup folder").ConfigureAwait(true);
    }

    private async void OnImportDictionaryClicked(object? sender, RoutedEventArgs e)
    {
        await RunGuardedAsync(
            async () =>
            {
                IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(
                    new FilePickerOpenOptions
                    {
                        Title = "Import Personal Dictionary",
                        AllowMultiple = false,
                        FileTypeFilter = new[] { PlainTextFileType },
                    }).ConfigureAwait(true);
                if (files.Count == 0)
                    return;

                await using Stream stream = await files[0].OpenReadAsync().ConfigureAwait(true);
                using StreamReader reader = new(stream, detectEncodingFromByteOrderMarks: true);
                string text = await reader.ReadToEndAsync().ConfigureAwait(true);
                DictionaryImportResult result = _viewModel.ImportDictionaryText(text);
                // Both outcomes are reported only when a status notification service was supplied.
                if (result.Succeeded)
                {
                    _statusNotifications?.Notify(
                        $"Imported {result.ImportedCount} words; " +
                        $"skipped {result.SkippedDuplicateCount} duplicates, " +
                        $"{result.SkippedBlankCount} blank lines, and " +
                        $"{result.SkippedInvalidCount} invalid lines.");
                }
                else
                {
                    _statusNotifications?.Warn("Couldn't save the imported personal dictionary.");
                }
            },
            "import personal dictionary",
            "Choose a readable plain-text .txt file and try again.")
                .ConfigureAwait(true);
    }

    /// <summary>
    /// Awaiting with ConfigureAwait(true) keeps continuations on the UI thread, which the pickers,
    /// the BackupRoot assignment and the dialog rely on.
    /// </summary>
    private async Task RunGuardedAsync(
        Func<Task> action,
        string failureContext,
        string? failureHint = null)
    {
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Never let an exception (cancelled pickers, provider declines, I/O faults)
            // escape an async-void handler onto the UI thread.
            Log.LogError(
                "Settings window action failed: {FailureContext} ({ExceptionType})",
                failureContext,
                ex.GetType().Name);
            try
            {
                await MessageDialog.NoticeAsync(
                        this,
                        "Something went wrong",
                        failureHint ?? $"Couldn't {failureContext}. Check your connection and try again.",
                        MessageTone.Warning,
                        "OK")
                    .ConfigureAwait(true);
            }
            catch (Exception dialogEx)
            {
                // A dialog failure is logged and swallowed, so nothing is rethrown from the
                // handler.
                Log.LogError(
                    "Settings failure dialog could not be shown ({ExceptionType})",
                    dialogEx.GetType().Name);
            }
        }
    }
}
