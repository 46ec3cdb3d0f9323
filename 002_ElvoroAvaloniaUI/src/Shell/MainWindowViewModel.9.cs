using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Documents;
using Elvoro.AppDomain.Documents.Read;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Analytics.Shell;
using Elvoro.AvaloniaUI.Analytics.Sparkline.Parsing.Parsers;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Desktop.Accessibility;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Editor;
using Elvoro.AvaloniaUI.Editor.Spellcheck;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Services;
using Elvoro.AvaloniaUI.Localization;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Project.ProjectWindow;
using Elvoro.AvaloniaUI.Search;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Settings.AppearanceEditor;
using Elvoro.AvaloniaUI.Shell.ActivityBar;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.Interop;
using Elvoro.AvaloniaUI.Shell.Logging;
using Elvoro.AvaloniaUI.Shell.Menus;
using Elvoro.AvaloniaUI.Shell.PanelStack;
using Elvoro.AvaloniaUI.Shell.SectionNav;
using Elvoro.AvaloniaUI.Shell.Views;
using Elvoro.AvaloniaUI.Shell.ViewerInterop;
using Elvoro.AvaloniaUI.Shell.Welcome;
using Elvoro.AvaloniaUI.Shell.Work;
using Elvoro.AvaloniaUI.Shell.Workspace;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Confirmation;
using Elvoro.AvaloniaUI.Shared.Selection;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.StatusBar;
using Elvoro.AvaloniaUI.StatusNotifications;
using Elvoro.AvaloniaUI.Runtime;
using Elvoro.AvaloniaUI.UpdateCheck;
using Elvoro.AvaloniaUI.Visuals;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.ManuscriptAdjustment;
using Elvoro.AvaloniaUI.Theming.Models;
using Elvoro.AvaloniaUI.Theming.Store;
using Elvoro.AvaloniaUI.Theming.Views;
using Elvoro.AvaloniaUI.Theming.Loader;
using Elvoro.AvaloniaUI.Diagnostics.BugReport;
using File = System.IO.File;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    private sealed partial class ShellScopeInstallation : IProjectScopeInstallation, IDisposable
    {
        private readonly MainWindowViewModel _owner;
        private readonly ProjectScope _outgoing;
        private readonly ProjectScope _candidate;
        private readonly ProjectPathService.IProjectPathInstallation _pathInstallation;
        private readonly string _projectRoot;
        private readonly bool _recordAsStartupProject;
        private readonly DockedEditorSlot.Snapshot _dockSnapshot;
        private readonly bool _outgoingUnsafe;
        private readonly string _outgoingProjectRoot;
        private readonly string _outgoingWindowTitle;
        private readonly string _outgoingLastProjectPath;
        private readonly string[] _outgoingRecentFiles;
        private bool _applyAttempted;
        private bool _committed;
        private bool _rolledBack;

        public ShellScopeInstallation(
            MainWindowViewModel owner,
            ProjectScope outgoing,
            ProjectScope candidate,
            ProjectPathService.IProjectPathInstallation pathInstallation,
            string projectRoot,
            bool recordAsStartupProject = true)
        {
            _owner = owner;
            _outgoing = outgoing;
            _candidate = candidate;
            _pathInstallation = pathInstallation;
            _projectRoot = projectRoot;
            _recordAsStartupProject = recordAsStartupProject;
            // These values are read in the constructor, before Apply changes any of them, so they
            // describe the project being replaced. ToArray copies the recent-files list, so later
            // edits to the settings list leave this copy unchanged.
            _dockSnapshot = _owner._dockedEditorSlot.CaptureSnapshot();
            _outgoingUnsafe = _owner.IsProjectUnsafe;
            _outgoingProjectRoot = _owner.Library.ProjectRoot;
            _outgoingWindowTitle = _owner.WindowTitle;
            _outgoingLastProjectPath = _owner._settings.Current.LastProjectPath;
            _outgoingRecentFiles = _owner._settings.Current.RecentFiles.ToArray();
        }

        public void Apply()
        {
            // This flag is set before the first step, so it stays true even when a later step
            // throws partway through Apply.
            _applyAttempted = true;
            // The path installation is applied first. The dock reset, presentation, project root
            // and title below all follow the path it installs.
            _pathInstallation.Apply();
            _owner._dockedEditorSlot.Reset();
            _owner.ApplyScopePresentation(_candidate);
            _owner.ApplyProjectRoot(_projectRoot, _recordAsStartupProject);
            _owner.UpdateWindowTitle(_projectRoot);
        }

        public void Commit()
        {
            _owner.IsProjectUnsafe = false;
            _pathInstallation.Commit();
            // This is set only after the path commit returns. If that commit throws, the
            // installation is still not committed.
            _committed = true;
            // From here on the project counts as installed. Each cleanup runs in its own guard, so
            // one failure neither skips the next cleanup nor reaches the caller.
            RunCommittedCleanup(_owner, SettingsWindow.CloseOpenInstance, "Settings window cleanup");
            RunCommittedCleanup(_owner, _owner._statusNotifications.DismissAll, "Status notification cleanup");
            // The change notification and the fault hook run after cleanup. An exception from
            // either is logged and kept out of Commit, because the commit has already happened.
            try
            {
                _owner.OnPropertyChanged(nameof(MainWindowViewModel.IsProjectUnsafe));
                _owner.ScopeCommitNotificationFault?.Invoke();
            }
            catch (Exception exception)
            {
                ReportCommittedObserverFailure(_owner, exception);
            }
        }

        private static void RunCommittedCleanup(
            MainWindowViewModel owner,
            Action cleanup,
            string operation)
        {
            try
            {
                cleanup();
            }
            catch (Exception exception)
            {
                // The logging call is guarded too. If logging fails, the error is dropped rather
                // than surfaced from a committed install.
                try
                {
                    owner._log.LogError(exception, "{Operation} failed after the project was installed", operation);
                }
                catch
                {
                    // Cleanup cannot influence an already committed project.
                }
            }
        }

        private static void ReportCommittedObserverFailure(MainWindowViewModel owner, Exception exception)
        {
            try
            {
                owner._log.LogError(exception, "Project commit observer failed after the project was installed");
            }
            catch
            {
                // Late observers cannot affect either branch of project identity.
            }
        }

    }

    private static readonly TimeSpan DefaultEmergencyFlushTimeout = TimeSpan.FromSeconds(5);

    private static readonly FilePickerFileType ExportMarkdownFileType = new("Markdown")
    {
        Patterns = new[] { "*.md" }
    };

    private static readonly FilePickerFileType ExportHtmlFileType = new("Standalone HTML")
    {
        Patterns = new[] { "*.html" },
        MimeTypes = new[] { "text/html" }
    };

    private static readonly FilePickerFileType ExportTextFileType = new("Text")
    {
        Patterns = new[] { "*.txt" }
    };

    private static readonly FilePickerFileType ExportDocxFileType = new("Word Document")
    {
        Patterns = new[] { "*.docx" },
        MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" }
    };

    private static readonly FilePickerFileType ExportFountainFileType = new("Fountain Screenplay")
    {
        Patterns = new[] { "*.fountain" }
    };

    [ObservableProperty] private CorkboardViewModel _corkboard;
    [ObservableProperty] private LibraryViewModel _library;
    [ObservableProperty] private MapViewModel _map;

    partial void OnCorkboardChanged(CorkboardViewModel? oldValue, CorkboardViewModel newValue)
    {
        // The handler is removed from the old view model before it is added to the new one.
        // Otherwise the replaced instance would keep raising history updates. newValue is
        // dereferenced without a null check.
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }
    partial void OnLibraryChanged(LibraryViewModel? oldValue, LibraryViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnLibraryStackChanged;
        newValue.PropertyChanged += OnLibraryStackChanged;
        // The cast yields null when the active editor is not an EditorHistoryViewModelBase.
        RewireLibraryEditorHistory(newValue.ActiveEditor as EditorHistoryViewModelBase);
        // The null-conditional calls do nothing while the command fields are still null.
        _libraryUndoCmd?.NotifyCanExecuteChanged();
        _libraryRedoCmd?.NotifyCanExecuteChanged();
        NotifyActiveHistoryTooltips();
    }
    partial void OnMapChanged(MapViewModel? oldValue, MapViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    partial void OnIsStartupTutorialVisibleChanged(bool value)
    {
        if (value)
            DesktopGuide.OpenTopics();
        else if (DesktopGuide.IsOpen)
            DesktopGuide.Close();
    }

    partial void OnQuickOpenQueryChanged(string value) => UpdateQuickOpenResults();

    partial void OnActiveSectionChanged(string oldValue, string newValue)
    {
        var matchingItem = SectionNavigationItems.FirstOrDefault(item => item.Key == newValue);
        // The navigation item is assigned only when it differs from the current one. When no item
        // has a matching key, the selection is left as it is.
        if (matchingItem is not null && !ReferenceEquals(matchingItem, SelectedSectionNavigationItem))
            SelectedSectionNavigationItem = matchingItem;

        // The old section is deactivated before the new one is activated. "Analytics" and "Goals"
        // both use the Analytics view model, through separate hooks.
        if (oldValue == "Analytics") Analytics.OnDeactivated();
        if (oldValue == "Goals") Analytics.OnGoalsDeactivated();
        if (oldValue == "Map") Map.OnDeactivated();

        if (newValue == "Analytics") Analytics.OnActivated();
        if (newValue == "Goals") Analytics.OnGoalsActivated();
        if (newValue == "Map") Map.OnActivated();
    }

    partial void OnBetaReadingChanged(BetaReadingViewModel? oldValue, BetaReadingViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    partial void OnCanvasChanged(WorkspaceCanvasViewModel? oldValue, WorkspaceCanvasViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    [RelayCommand]
    private async Task RetryLicenseVerificationAsync() => await RetryVerificationAsync();

    [RelayCommand]
    private void OpenSettings() => _ = Elvoro.AvaloniaUI.Settings.SettingsWindow.OpenAsync();

    [RelayCommand]
    private void OpenDesktopGuide() => DesktopGuide.OpenTopics();

    [RelayCommand]
    private Task NewProject() => NewProjectAsync();

    [RelayCommand]
    private Task OpenProject(CancellationToken cancellationToken) => OpenProjectAsync();

    [RelayCommand]
    private Task Save() => SaveAsync();

    [RelayCommand]
    private Task SaveAs() => SaveAsAsync();

    [RelayCommand]
    private Task ExportViewer(CancellationToken cancellationToken) => ExportViewerAsync();

    [RelayCommand]
    private Task ReloadKnownGood() => ReloadKnownGoodAsync();

    [RelayCommand]
    private Task OpenRecentProject(string? path) => LoadProjectAsync(path);

    [RelayCommand]
    private Task ImportManuscriptDocumentToWorkspaceScenes(CancellationToken cancellationToken) =>
        RunOptionalTransferAsync(
            TransferOperation.ImportManuscriptToWorkspace,
            ct => ImportManuscriptDocumentToWorkspaceScenesAsync(cancellationToken: ct));

    [RelayCommand]
    private Task ImportManuscriptDocumentToNotes(CancellationToken cancellationToken) =>
        RunOptionalTransferAsync(
            TransferOperation.ImportManuscriptToLibrary,
            ct => ImportManuscriptDocumentToNotesAsync(cancellationToken: ct));

    [RelayCommand]
    private Task ImportScrivenerProjectToWorkspaceScenes(CancellationToken cancellationToken) =>
        RunOptionalTransferAsync(
            TransferOperation.ImportScrivenerToWorkspace,
            ct => ImportScrivenerProjectToWorkspaceScenesAsync(cancellationToken: ct));

    [RelayCommand]
    private Task ImportScrivenerProjectToNotes(CancellationToken cancellationToken) =>
        RunOptionalTransferAsync(
            TransferOperation.ImportScrivenerToLibrary,
            ct => ImportScrivenerProjectToNotesAsync(cancellationToken: ct));

    private async Task RunOptionalTransferAsync(
        TransferOperation operation,
        Func<CancellationToken, Task<bool>> action)
    {
        _ = await _scopeCoordinator.RunInteractiveTransferAsync(_startupupCts.Token, async transferToken =>
        {
            TransferInstallation installation;
            try
            {
                // If the transfer cannot be prepared, the exception message becomes the status
                // text and nothing is rolled back, because no installation exists yet.
                installation = _scopeCoordinator.PrepareTransfer(operation);
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = ex.Message;
                return false;
            }

            try
            {
                // The installation is committed only after the import action finishes. Any
                // exception from the action or from the commit falls into a rollback below.
                await action(transferToken).ConfigureAwait(true);
                await installation.CommitAsync(transferToken);
                return true;
            }
            catch (OperationCanceledException) when (transferToken.IsCancellationRequested)
            {
                installation.Rollback();
                StatusMessage = "Import canceled.";
                return false;
            }
            catch (OperationCanceledException)
            {
                installation.Rollback();
                return false;
            }
            catch (Exception ex)
            {
                // Rollback runs before logging and reporting, so the transfer is undone even if
                // writing the report fails.
                installation.Rollback();
                _log.LogError(
                    ex,
                    "An unexpected transfer failure reached the shell action boundary");
                await _localFiles.LogUnexpectedActionFailureAsync(
                    "Import",
                    GetUnexpectedFailureReportDirectory(),
                    ex);
                StatusMessage = "Import failed.";
                return false;
            }
        });
    }

    [RelayCommand]
    private async void SelectSeriesWorkspace(SeriesWorkspaceChoice? choice)
    {
        // When choice is null or names the workspace already selected, nothing is saved and the
        // method goes straight to opening the navigator.
        if (choice is { Workspace: var target }
            && !ReferenceEquals(target, Analytics.SelectedSeriesWorkspace))
        {
            try
            {
                // Dirty state is saved and settings are flushed before the selection changes. If
                // the save fails or is canceled, the method returns before the selection changes
                // and the navigator stays closed.
                await _saveCoordinator.SaveDirtyScopeStateAsync(_startupupCts.Token);
                _saveCoordinator.FlushProjectRootSettings();
                Analytics.SelectedSeriesWorkspace = target;
                ShowWorkspace();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch
            {
                StatusMessage = L["SaveBeforeProjectSwitchFailed"];
                return;
            }
        }

        // This runs after a successful switch as well as when no switch was needed.
        Browser.IsNavigatorOpen = true;
        _deferredOpenDialogFlow.Start(Browser.OpenInteractionAsync());
    }

    [RelayCommand]
    private void AddSeriesWorkspace(ProjectTemplate? template)
    {
        if (template is not null)
            Analytics.AddSeriesWorkspace(GetSeriesWorkspaceTemplateName(template));
    }

    [RelayCommand]
    private void RenameSeriesWorkspace() => Analytics.RenameSelectedSeriesWorkspaceCommand.Execute(null);

    [RelayCommand(CanExecute = nameof(CanDeleteSeriesWorkspace))]
    private void DeleteSeriesWorkspace()
    {
        Analytics.DeleteSelectedSeriesWorkspaceCommand.Execute(null);
        // The navigation selection is refreshed after the delete.
        SelectedSectionNavigationItem = GetActiveSectionItem();
    }

    private bool CanDeleteSeriesWorkspace() => Analytics.CanDeleteSelectedSeriesWorkspace;

    [RelayCommand]
    private void ShowWorkspace() => TrySetActiveSection("Writer");

    [RelayCommand]
    private void ShowCorkboard() => TrySetActiveSection("Corkboard");

    [RelayCommand]
    private void ShowLibrary() => TrySetActiveSection("Library");

    [RelayCommand]
    private void ShowMap() => TrySetActiveSection("Map");

    [RelayCommand]
    private void ShowAnalytics() => TrySetActiveSection("Analytics");

    [RelayCommand]
    private void ShowGoals() => TrySetActiveSection("Goals");

    [RelayCommand]
    private void ShowBetaReading() => TrySetActiveSection("BetaReading");

    [RelayCommand]
    private void ShowBooks() => TrySetActiveSection("Books");
}
