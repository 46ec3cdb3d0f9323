/*
 * Manages two things in the shell view model: installing a project scope, and wiring up the
 * sections and their navigation. ShellScopeInstallation records the outgoing shell state when it
 * is constructed. Apply then installs the candidate project's path, presentation, root and title.
 * Commit clears the unsafe flag, finalises the path, and runs post-commit cleanup whose failures
 * are only logged. The partial change hooks move PropertyChanged listeners from a replaced child
 * view model to its successor and refresh undo/redo state. The section handlers keep the
 * navigation selection in step and call each section's activate/deactivate hooks in order.
 */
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
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Goals;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Settings;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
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
        /// <summary>
        /// These outgoing values are read in the constructor, so they reflect the shell as it was
        /// before Apply resets the dock slot, project root and window title.
        /// </summary>
        private readonly DockedEditorSlot.Snapshot _dockSnapshot;
        private readonly bool _outgoingUnsafe;
        private readonly string _outgoingProjectRoot;
        private readonly string _outgoingWindowTitle;
        private readonly string _outgoingLastProjectPath;
        private readonly string[] _outgoingRecentFiles;
        /// <summary>
        /// Set as the first statement of Apply, so it stays true even if a later step in Apply
        /// throws partway through.
        /// </summary>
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
            // The snapshot is taken at construction, so this object must be created before Apply
            // runs. ToArray copies the recent files, so later changes to settings do not alter the
            // captured list.
            _dockSnapshot = _owner._dockedEditorSlot.CaptureSnapshot();
            _outgoingUnsafe = _owner.IsProjectUnsafe;
            _outgoingProjectRoot = _owner.Library.ProjectRoot;
            _outgoingWindowTitle = _owner.WindowTitle;
            _outgoingLastProjectPath = _owner._settings.Current.LastProjectPath;
            _outgoingRecentFiles = _owner._settings.Current.RecentFiles.ToArray();
        }

        public void Apply()
        {
            _applyAttempted = true;
            // The steps run in this fixed order: path, dock reset, scope presentation, root,
            // title. An exception in any step leaves the later steps unrun.
            _pathInstallation.Apply();
            _owner._dockedEditorSlot.Reset();
            _owner.ApplyScopePresentation(_candidate);
            _owner.ApplyProjectRoot(_projectRoot, _recordAsStartupProject);
            _owner.UpdateWindowTitle(_projectRoot);
        }

        public void Commit()
        {
            // _committed is set only after the flag reset and the path commit both return without
            // throwing. If either one fails, it stays false.
            _owner.IsProjectUnsafe = false;
            _pathInstallation.Commit();
            _committed = true;
            // The project is now installed, so each cleanup step gets its own guard. A failure is
            // logged and swallowed, and the next cleanup still runs.
            RunCommittedCleanup(_owner, SettingsWindow.CloseOpenInstance, "Settings window cleanup");
            RunCommittedCleanup(_owner, _owner._statusNotifications.DismissAll, "Status notification cleanup");
            try
            {
                // The explicit change notification and the optional ScopeCommitNotificationFault
                // hook share one guard. If the notification throws, the hook is skipped, and
                // either failure is only logged.
                _owner.OnPropertyChanged(nameof(MainWindowViewModel.IsProjectUnsafe));
                _owner.ScopeCommitNotificationFault?.Invoke();
            }
            catch (Exception exception)
            {
                ReportCommittedObserverFailure(_owner, exception);
            }
        }

        /// <summary>
        /// Runs a post-commit action and contains any exception it raises. Even a throwing logger
        /// is swallowed, so Commit cannot throw from these cleanups.
        /// </summary>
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

        /// <summary>
        /// Logs a failing observer, without letting an exception from the logger itself escape
        /// Commit.
        /// </summary>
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

    /// <summary>
    /// File types for the export save dialogs. Markdown, Text and Fountain filter by pattern only,
    /// while HTML and Word also declare a MIME type.
    /// </summary>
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


    /// <summary>
    /// Detaches the history listener from the replaced corkboard (null on first assignment) and
    /// attaches it to the new one, so only the current instance drives workspace history. History
    /// is then refreshed once.
    /// </summary>
    partial void OnCorkboardChanged(CorkboardViewModel? oldValue, CorkboardViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }
    /// <summary>
    /// Library uses its own listener. Besides resubscribing, it rewires editor history to the new
    /// library's active editor; the cast yields null when that editor is not an
    /// EditorHistoryViewModelBase. The undo/redo commands may not exist yet, hence the
    /// null-conditional calls.
    /// </summary>
    partial void OnLibraryChanged(LibraryViewModel? oldValue, LibraryViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnLibraryStackChanged;
        newValue.PropertyChanged += OnLibraryStackChanged;
        RewireLibraryEditorHistory(newValue.ActiveEditor as EditorHistoryViewModelBase);
        _libraryUndoCmd?.NotifyCanExecuteChanged();
        _libraryRedoCmd?.NotifyCanExecuteChanged();
        NotifyActiveHistoryTooltips();
    }
    /// <summary>
    /// Same listener hand-over as the corkboard, applied to the map.
    /// </summary>
    partial void OnMapChanged(MapViewModel? oldValue, MapViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    /// <summary>
    /// Showing the tutorial opens the guide's topic list. Hiding it closes the guide only when the
    /// guide is open.
    /// </summary>
    partial void OnIsStartupTutorialVisibleChanged(bool value)
    {
        if (value)
            DesktopGuide.OpenTopics();
        else if (DesktopGuide.IsOpen)
            DesktopGuide.Close();
    }

    partial void OnQuickOpenQueryChanged(string value) => UpdateQuickOpenResults();

    /// <summary>
    /// The navigation selection is reassigned only when a different item matches, which avoids a
    /// redundant change. Old-section deactivation runs before new-section activation: moving from
    /// Map to Analytics calls Map.OnDeactivated, then Analytics.OnActivated. Goals uses separate
    /// hooks on the Analytics view model.
    /// </summary>
    partial void OnActiveSectionChanged(string oldValue, string newValue)
    {
        var matchingItem = SectionNavigationItems.FirstOrDefault(item => item.Key == newValue);
        if (matchingItem is not null && !ReferenceEquals(matchingItem, SelectedSectionNavigationItem))
            SelectedSectionNavigationItem = matchingItem;

        if (oldValue == "Analytics") Analytics.OnDeactivated();
        if (oldValue == "Goals") Analytics.OnGoalsDeactivated();
        if (oldValue == "Map") Map.OnDeactivated();

        if (newValue == "Analytics") Analytics.OnActivated();
        if (newValue == "Goals") Analytics.OnGoalsActivated();
        if (newValue == "Map") Map.OnActivated();
    }

    /// <summary>
    /// Same listener hand-over for beta reading.
    /// </summary>
    partial void OnBetaReadingChanged(BetaReadingViewModel? oldValue, BetaReadingViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    /// <summary>
    /// Same listener hand-over for the canvas.
    /// </summary>
    partial void OnCanvasChanged(WorkspaceCanvasViewModel? oldValue, WorkspaceCanvasViewModel newValue)
    {
        if (oldValue is not null) oldValue.PropertyChanged -= OnWorkspaceStackChanged;
        newValue.PropertyChanged += OnWorkspaceStackChanged;
        NotifyWorkspaceHistoryChanged();
    }

    /// <summary>
    /// Each command goes through TrySetActiveSection rather than assigning ActiveSection directly.
    /// The literals "Analytics", "Goals" and "Map" must match the names tested in
    /// OnActiveSectionChanged, or their activation hooks will not run.
    /// </summary>
    [RelayCommand]
    private void ShowWorkspace() => TrySetActiveSection(SectionNames.Workspace);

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

    /// <summary>
    /// BetaReading and Books have no activation hooks in OnActiveSectionChanged, so switching to
    /// them only updates the navigation selection.
    /// </summary>
    [RelayCommand]
    private void ShowBetaReading() => TrySetActiveSection("BetaReading");

    [RelayCommand]
    private void ShowBooks() => TrySetActiveSection("Books");
}
