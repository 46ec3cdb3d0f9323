/*
 * Builds the main shell view model and switches its view models to the lifecycle's current project
 * scope. The constructor checks and stores its services and subscribes to lifecycle and license
 * events. It installs the crash-handler hooks and presents the lifecycle's initial scope through
 * ApplyScopePresentation. That method unhooks delegates and event handlers from the old scope,
 * points every section view model at the new scope, wires the new scope's export and beta-reading
 * callbacks and raises the notifications that depend on it. Closing and scope switches go through
 * the project lifecycle, which gets dialogs and session-tracker steps as callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Licensing;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Analytics.ViewModels.TagPeek;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Library.Converters;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.Notifications;
using Elvoro.AvaloniaUI.Shell.QuickOpen;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.CommandCore.Invalidation;
using Elvoro.Core.Support.Enums;

namespace Elvoro.AvaloniaUI.Shell
{
    public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
    {
        public ObservableCollection<ShellBanner> Banners { get; } = new();

        /// <summary>
        /// Each dialog is held through its interface and starts as its default implementation; the
        /// close flow below invokes these fields inside lifecycle callbacks rather than building
        /// dialogs itself.
        /// </summary>
        private ICloseFailureDialog _closeFailureDialog = new CloseFailureDialog();
        private IProjectWriteConflictDialog _writeConflictDialog = new ProjectWriteConflictDialog();
        private IProjectRecoveryDialog _projectRecoveryDialog = new ProjectRecoveryDialog();
        private IRecentProjectFailureDialog _recentProjectFailureDialog = new RecentProjectFailureDialog();
        private IUnsafeProjectCloseDialog _unsafeProjectCloseDialog = new UnsafeProjectCloseDialog();
        private INewProjectTemplateDialog _newProjectTemplateDialog = new NewProjectTemplateDialog();
        /// <summary>
        /// Timeout passed to the lifecycle by TryEmergencyFlush, which the crash handler calls
        /// through its EmergencySave hook.
        /// </summary>
        internal TimeSpan EmergencyFlushTimeout { get; set; } = DefaultEmergencyFlushTimeout;

        [ObservableProperty] private bool _isWarmingUp = true;
        [ObservableProperty] private string _windowTitle = "Elvoro";
        public ObservableCollection<RecentProjectItemViewModel> RecentFiles { get; } = new();

        [ObservableProperty] private string _quickOpenQuery = string.Empty;
        /// <summary>
        /// -1 means no quick-open result is selected.
        /// </summary>
        [ObservableProperty] private int _quickOpenSelectedIndex = -1;
        public ObservableCollection<QuickOpenResultViewModel> QuickOpenResults { get; } = new();
        public ObservableCollection<QuickOpenFilterChoiceViewModel> QuickOpenFilters { get; } = new();
        public ObservableCollection<RootlessProjectItemViewModel> UnfiledProjects { get; } = new();
        public ObservableCollection<RootlessProjectItemViewModel> RecoveredProjects { get; } = new();

        [ObservableProperty] private string _workspaceRenameText = string.Empty;
        /// <summary>
        /// Every section flag, ribbon and undo/redo property listed here derives from this string,
        /// so changing the section raises all of them. ApplyScopePresentation matches it against
        /// "Library", "Analytics" and "Goals", so those spellings must stay in step.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActiveRibbonContext))]
        [NotifyPropertyChangedFor(nameof(HasActiveRibbonBody))]
        [NotifyPropertyChangedFor(nameof(ActiveUndoCommand))]
        [NotifyPropertyChangedFor(nameof(ActiveRedoCommand))]
        [NotifyPropertyChangedFor(nameof(HasActiveUndo))]
        [NotifyPropertyChangedFor(nameof(HasActiveRedo))]
        [NotifyPropertyChangedFor(nameof(ActiveUndoTooltip))]
        [NotifyPropertyChangedFor(nameof(ActiveRedoTooltip))]
        [NotifyPropertyChangedFor(nameof(IsWorkspaceActive))]
        [NotifyPropertyChangedFor(nameof(IsCorkboardActive))]
        [NotifyPropertyChangedFor(nameof(IsMapActive))]
        [NotifyPropertyChangedFor(nameof(IsLibraryActive))]
        [NotifyPropertyChangedFor(nameof(IsAnalyticsActive))]
        [NotifyPropertyChangedFor(nameof(IsGoalsActive))]
        [NotifyPropertyChangedFor(nameof(IsBetaReadingActive))]
        [NotifyPropertyChangedFor(nameof(IsBooksActive))]
        [NotifyPropertyChangedFor(nameof(IsDockedPeekSectionActive))]
        [NotifyPropertyChangedFor(nameof(IsShellFallbackAmbientActive))]
        private string _activeSection = "Workspace";

        public ObservableCollection<ReorderableNavigationItem> SectionNavigationItems { get; } = new();

        internal MainWindowViewModel(
            ILogger<MainWindowViewModel> log,
            ISettingsService settings,
            IThemeService themeService,
            ISpellChecker spellChecker,
            AmbientRenderer ambientRenderer,
            DockedEditorSlot dockedEditorSlot,
            ProjectPathService pathService,
            ProjectLifecycleService projectLifecycle,
            LicenseService licenseService,
            IStatusNotificationService statusNotifications)
        {
            // dockedEditorSlot, pathService and projectLifecycle are checked by throw expressions
            // where they are assigned below, so every dependency is non-null before any event is
            // subscribed.
            ArgumentNullException.ThrowIfNull(log);
            ArgumentNullException.ThrowIfNull(settings);
            ArgumentNullException.ThrowIfNull(themeService);
            ArgumentNullException.ThrowIfNull(spellChecker);
            ArgumentNullException.ThrowIfNull(ambientRenderer);
            ArgumentNullException.ThrowIfNull(licenseService);
            ArgumentNullException.ThrowIfNull(statusNotifications);
            _log = log;
            _settings = settings;
            // The settings object is reached only through these two lambdas, which read and write
            // the Viewer member of the defaults.
            ViewerInclusion = new ViewerInclusionViewModel(
                settings,
                defaults => defaults.Viewer,
                (defaults, value) => defaults.Viewer = value);
            _themeService = themeService;
            _spellChecker = spellChecker;
            _licenseService = licenseService;
            _statusNotifications = statusNotifications;
            AmbientRenderer = ambientRenderer;
            _dockedEditorSlot = dockedEditorSlot ?? throw new ArgumentNullException(nameof(dockedEditorSlot));
            _pathService = pathService ?? throw new ArgumentNullException(nameof(pathService));
            _projectLifecycle = projectLifecycle ?? throw new ArgumentNullException(nameof(projectLifecycle));
            // Cleanup failures and backup failures log different warnings but then share the same
            // follow-up handler.
            _projectLifecycle.PersistenceCleanupFailed += exception =>
            {
                _log.LogWarning(exception, "Committed SQLite asset cleanup was incomplete");
                OnBackupOrCleanupFailed();
            };
            _projectLifecycle.BackupFailed += failureCategory =>
            {
                _log.LogWarning("Optional SQLite project backup failed ({FailureCategory})", failureCategory);
                OnBackupOrCleanupFailed();
            };
            // Health is mirrored into SaveHealth before the banner handler runs, so the banner
            // sees the new value on the property too.
            _projectLifecycle.SaveHealthChanged += value =>
            {
                SaveHealth = value;
                OnSaveHealthChangedForBanner(value);
            };
            // The lifecycle must already hold an active scope; without one the view model cannot
            // present anything and construction fails.
            var initialScope = _projectLifecycle.ActiveScope
                ?? throw new InvalidOperationException("The project lifecycle has no initial scope.");
            IsProjectUnsafe = false;
            // _scope is still null here, so the detach branch in ApplyScopePresentation is skipped
            // on this first call.
            ApplyScopePresentation(initialScope);
            BuildSectionNavigation();
            // The lambda reads _project on each call, so the reorder target follows later scope
            // switches without being rebuilt.
            BooksReorderTarget = new BooksWorkspaceReorderTarget(() => _project, ExecuteSeriesCommand);
            RebuildRecentProjectItems();
            RefreshRootlessProjects();
            RefreshLicenseReverificationBanner();
            // Revocation dismisses the reverification banner on the raising thread, while
            // activation posts the trial-banner dismissal to the UI dispatcher so it runs there
            // whichever thread raises the event.
            _licenseService.LicenseRevoked += (_, _) => DismissBanner(LicenseReverificationBannerKind);
            _licenseService.LicenseActivated += (_, _) =>
                Dispatcher.UIThread.Post(() => DismissBanner(TrialBannerKind));
            // These static hooks capture this instance, so a crash uses this view model's
            // lifecycle and the current project root at crash time.
            CrashHandler.EmergencySave = TryEmergencyFlush;
            CrashHandler.ProjectPathProvider = () => _pathService.CurrentProjectRoot;
        }

        public Func<Window?>? WindowResolver { get; set; }
        /// <summary>
        /// The property pattern fails on a null StoreContext, so a project with no store context
        /// counts as unsaved, as does a rootless or unmaterialized one.
        /// </summary>
        public bool HasSavedProject => _scope.StoreContext is { IsRootless: false, IsMaterialized: true };
        /// <summary>
        /// A close needs saving if the project is saved on disk or if the scope has mutated since
        /// it was attached, even when it was never saved.
        /// </summary>
        public bool NeedsCloseSave => HasSavedProject || _scope.HasMutatedSinceAttach;
        public UserSettings CurrentSettings => _settings.Current;
        public ISettingsService Settings => _settings;
        public ViewerInclusionViewModel ViewerInclusion { get; }
        public IStatusNotificationService StatusNotifications => _statusNotifications;
        public string CurrentProjectRoot => _pathService.CurrentProjectRoot;
        public AmbientRenderer AmbientRenderer { get; }
        public bool CanCloseImmediately => _projectLifecycle.CanCloseImmediately;

        internal LibraryManager LibraryManager => _project.LibraryManager;
        /// <summary>
        /// Set to null! so the compiler accepts it; the constructor assigns it through
        /// ApplyScopePresentation before it can be read.
        /// </summary>
        public TagPeekSession Peek { get; private set; } = null!;

        /// <summary>
        /// Switches presentation to a new scope: tears down everything hooked to the old one, then
        /// copies the new scope's view models into shell properties, rewires callbacks and
        /// re-raises dependent notifications.
        /// </summary>
        private void ApplyScopePresentation(ProjectScope scope)
        {
            // Cached asset images belong to the old project, so they are cleared before any new
            // view model can request images.
            AssetImageSource.ClearCaches();
            if (_scope is not null)
            {
                // Clearing the old scope's export and beta-reading delegates stops that scope from
                // calling back into this view model after the switch.
                _scope.Export.PublishProjectHtmlAsync = null;
                _scope.Export.ExportViewerCommand = null;
                _scope.Export.SaveDelegate = null;
                _scope.Export.CopyDelegate = null;
                _scope.Export.ExportDocxDelegate = null;
                _scope.Export.ExportFountainDelegate = null;
                _scope.Export.ExportScrivenerTransferDelegate = null;
                _scope.Export.ExportProjectWebsiteDelegate = null;
                _scope.Export.ChooseOptionsDelegate = null;
                _scope.Export.ReportFailureDelegate = null;
                _scope.BetaReading.ExportViewerDelegate = null;
                _scope.BetaReading.PreviewReviewDelegate = null;
                DetachScopeWiring(_scope);
                _scope.Quarantined -= OnProjectQuarantined;
                // The old subscription targets the old project's mutation events and is disposed
                // before a new one is made, so only one subscription stays live.
                _mutationSubscription?.Dispose();
                _mutationSubscription = null;
            }
            _scope = scope;
            // The filing nudge and save health are per-project state, so each new scope starts
            // with no nudge shown and healthy saving.
            _filingNudgeShown = false;
            SaveHealth = ProjectSaveHealth.Healthy;
            _project = scope.Project;
            _mutationEvents = scope.Project.MutationEvents;
            // Every mutation kind reaches the library/editor refresh handler.
            _mutationSubscription = _mutationEvents.Subscribe(
                MutationInterest.Everything,
                OnMutationRefreshLibraryEditor);
            _scope.Quarantined += OnProjectQuarantined;
            Canvas = scope.Canvas;
            Library = scope.Library;
            // Invoked, if set, after Canvas and Library have switched but before the rest; if it
            // throws, Peek, EditSession and the later members still point at the previous scope's
            // objects.
            ScopePresentationApplyFault?.Invoke();
            Peek = scope.Peek;
            EditSession = scope.EditSession;
            Corkboard = scope.Corkboard;
            Map = scope.Map;
            Analytics = scope.Analytics;
            Export = scope.Export;
            // The new scope's export view model gets this shell's command and save/copy/export
            // handlers; HTML publishing is forwarded to the lifecycle with the same arguments.
            Export.ExportViewerCommand = ExportViewerCommand;
            Export.PublishProjectHtmlAsync = async (destinationPath, createdUtc, options, cancellationToken) =>
                await _projectLifecycle.ExportReadableHtmlAsync(
                    destinationPath,
                    createdUtc,
                    options,
                    cancellationToken);
            Export.SaveDelegate = SaveExportedMarkdownAsync;
            Export.CopyDelegate = CopyExportedTextAsync;
            Export.ExportDocxDelegate = SaveExportedDocxAsync;
            Export.ExportFountainDelegate = SaveExportedFountainAsync;
            Export.ExportScrivenerTransferDelegate = SaveExportedScrivenerTransferAsync;
            Export.ExportProjectWebsiteDelegate = SaveExportedProjectWebsiteAsync;
            // With no window to own the dialog the delegate reports true without asking, so the
            // export goes ahead with its current options.
            Export.ChooseOptionsDelegate = target =>
            {
                var window = WindowResolver?.Invoke();
                return window is not null
                    ? ExportOptionsDialog.ChooseAsync(window, Export, target)
                    : Task.FromResult(true);
            };
            Export.ReportFailureDelegate = NotifyExportFailed;
            BetaReading = scope.BetaReading;
            // Both beta-reading actions run with CancellationToken.None, so these paths have no
            // cancellation.
            BetaReading.ExportViewerDelegate = () => ExportViewerWithReview(CancellationToken.None);
            BetaReading.PreviewReviewDelegate = () => PreviewReviewArtifact(CancellationToken.None);
            _presentedWorkspaceId = _project.ActiveWorkspaceId;
            OnPropertyChanged(nameof(SeriesWorkspaceChoices));
            OnPropertyChanged(nameof(SelectedSeriesWorkspace));
            // Wiring runs after all scope members are assigned because it ends by calling
            // OnEditSessionChanged, which reads the new state.
            AttachScopeWiring(scope);
            SyncStoryAxisLayerSettingsToProject();
            // Tracking resumes on the new scope only if it was already started, so a switch before
            // tracking starts leaves the tracker idle.
            if (_sessionTrackingStarted)
                scope.SessionTracker.Resume();

            // The section itself does not change, so the new scope's view model for the visible
            // section is activated here instead.
            if (ActiveSection == "Library")
                Library.EnsureInitialized();
            else if (ActiveSection == "Analytics")
                Analytics.OnActivated();
            else if (ActiveSection == "Goals")
                Analytics.OnGoalsActivated();
            // These derived properties change with the scope while ActiveSection keeps its value,
            // so its generated notifications never fire and they are raised by hand.
            OnPropertyChanged(nameof(ActiveRibbonContext));
            OnPropertyChanged(nameof(HasActiveRibbonBody));
            OnPropertyChanged(nameof(ActiveUndoCommand));
            OnPropertyChanged(nameof(ActiveRedoCommand));
            OnPropertyChanged(nameof(HasActiveUndo));
            OnPropertyChanged(nameof(HasActiveRedo));
            OnPropertyChanged(nameof(Peek));
            OnPropertyChanged(nameof(EditSession));
        }

        /// <summary>
        /// Marks the project unsafe and writes one critical log entry describing the failing
        /// command and store state.
        /// </summary>
        private void OnProjectQuarantined(CommandQuarantineInfo info)
        {
            IsProjectUnsafe = true;
            // Only messages from the two exception types collected below are added to the log
            // text; other messages in the chain are left out.
            var facts = CollectKnownSafeExceptionMessages(info.Cause);
            // NoOp is the only error type named separately; every other type is reported as an
            // invariant failure.
            var reason = info.ErrorType == CommandErrorType.NoOp
                ? "an unexpected no-op"
                : "an invariant failure";
            // With two collected messages A and B the entry ends with ": A | B"; with none it ends
            // with the empty string.
            _log.LogCritical(
                info.Cause,
                "Project quarantined after {Reason} in command {CommandType} (projectId={ProjectId}, store=[{StoreSession}], saveHealth={SaveHealth}, hasCause={HasCause}){ImplicatedFacts}",
                reason,
                info.CommandType,
                _scope.Project.Id.Value,
                DescribeStoreSession(),
                SaveHealth,
                info.Cause is not null,
                facts.Count > 0 ? ": " + string.Join(" | ", facts) : string.Empty);
        }

        /// <summary>Describes the SQLite store session for the quarantine log:
        /// store instance, generation, unsafe and writable state.</summary>
        private string DescribeStoreSession()
        {
            // A scope with no store context, or a context with no session, is reported as "not
            // materialized".
            var session = _scope.StoreContext?.Session;
            return session is null
                ? "not materialized"
                : $"storeInstanceId={session.Identity.StoreInstanceId.Value:D}, " +
                  $"generation={session.ExpectedSaveGeneration}, unsafe={session.IsUnsafe}, " +
                  $"writable={session.HasWritableConnection}";
        }

        /// <summary>
        /// Walks only the InnerException chain, outermost first, keeping messages of the SQLite
        /// store validation and persistence exception types; a null cause gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> CollectKnownSafeExceptionMessages(Exception? cause)
        {
            var messages = new List<string>();
            for (var exception = cause; exception is not null; exception = exception.InnerException)
            {
                if (exception is Elvoro.Persistence.Sqlite.SqliteStoreValidationException
                    or Elvoro.Persistence.SaveFeatures.PersistenceException)
                {
                    messages.Add(exception.Message);
                }
            }

            return messages;
        }

        /// <summary>
        /// Every handler added here has a matching removal in DetachScopeWiring; adding one without
        /// the other would keep an old scope calling into this view model.
        /// </summary>
        private void AttachScopeWiring(ProjectScope scope)
        {
            scope.Corkboard.NavigationRequested += OnCrossNavigationRequested;
            scope.Map.NavigationRequested += OnCrossNavigationRequested;
            scope.Analytics.NavigationRequested += OnCrossNavigationRequested;
            scope.Analytics.WorkspaceRevealRequested += OnWorkspaceRevealRequested;
            scope.BetaReading.NavigationRequested += OnCrossNavigationRequested;
            scope.Canvas.SceneEditRequested += OnSceneEditRequested;
            scope.Canvas.SceneDataEditRequested += OnSceneDataEditRequested;
            scope.EditSession.Changed += OnEditSessionChanged;
            scope.EditSession.OpenInLibraryRequested += OnOpenInLibraryRequested;
            scope.Peek.OpenInLibraryRequested += OnOpenTagInLibraryRequested;
            scope.Peek.OpenNoteInLibraryRequested += OnOpenNoteInLibraryRequested;
            scope.Peek.OpenSceneRequested += ShowScene;
            scope.WriterService.OpenBackgroundNoteInLibraryRequested +=
                OnOpenBackgroundNoteInLibraryRequested;
            // Runs the edit-session handler once so shell state matches the new session without
            // waiting for its first Changed event.
            OnEditSessionChanged();
        }

        /// <summary>
        /// Undoes AttachScopeWiring for a scope being replaced, and also releases the workspace
        /// editor hooked elsewhere in this class.
        /// </summary>
        private void DetachScopeWiring(ProjectScope scope)
        {
            scope.Corkboard.NavigationRequested -= OnCrossNavigationRequested;
            scope.Map.NavigationRequested -= OnCrossNavigationRequested;
            scope.Analytics.NavigationRequested -= OnCrossNavigationRequested;
            scope.Analytics.WorkspaceRevealRequested -= OnWorkspaceRevealRequested;
            scope.BetaReading.NavigationRequested -= OnCrossNavigationRequested;
            scope.Canvas.SceneEditRequested -= OnSceneEditRequested;
            scope.Canvas.SceneDataEditRequested -= OnSceneDataEditRequested;
            scope.EditSession.Changed -= OnEditSessionChanged;
            scope.EditSession.OpenInLibraryRequested -= OnOpenInLibraryRequested;
            scope.Peek.OpenInLibraryRequested -= OnOpenTagInLibraryRequested;
            scope.Peek.OpenNoteInLibraryRequested -= OnOpenNoteInLibraryRequested;
            scope.Peek.OpenSceneRequested -= ShowScene;
            scope.WriterService.OpenBackgroundNoteInLibraryRequested -=
                OnOpenBackgroundNoteInLibraryRequested;
            if (_wiredWorkspaceEditor is not null)
            {
                _wiredWorkspaceEditor.PropertyChanged -= OnWorkspaceStackChanged;
                _wiredWorkspaceEditor = null;
            }
        }

        /// <summary>
        /// The lifecycle receives the configurable timeout and performs the flush.
        /// </summary>
        internal ProjectEmergencyFlushResult TryEmergencyFlush()
            => _projectLifecycle.TryEmergencyFlush(EmergencyFlushTimeout);

        /// <summary>
        /// HasApprovedUnsafeClose is set only when the user confirms; a refusal leaves it unchanged
        /// and returns false.
        /// </summary>
        public async Task<bool> ConfirmUnsafeCloseAsync(Window owner)
        {
            ArgumentNullException.ThrowIfNull(owner);
            if (!await _unsafeProjectCloseDialog.ConfirmAsync(owner))
                return false;
            HasApprovedUnsafeClose = true;
            return true;
        }

        /// <summary>
        /// Runs the close policy for the current project, with the write-conflict,
        /// close-failure and save-as dialogs.
        /// </summary>
        public async Task<ProjectTransitionResult> RequestCloseAsync(Window owner)
        {
            // The unfiled-project nudge and session-resume capture happen before the lifecycle
            // starts closing.
            ArgumentNullException.ThrowIfNull(owner);
            NudgeUnfiledProjectIfNeeded();
            Action? captureResume = CaptureSessionResume();
            // The lifecycle decides which callbacks run and in what order: tracker suspend, resume
            // capture and stop, the conflict, failure and save-as dialogs, and a final preparation
            // step.
            var result = await _projectLifecycle.CloseProjectAsync(
                _scope.SessionTracker.Suspend,
                captureResume,
                _scope.SessionTracker.Stop,
                () => _writeConflictDialog.ShowAsync(owner),
                () => _closeFailureDialog.ShowAsync(owner),
                () => SaveAsSqliteAsync(owner),
                async () =>
                {
                    // The final callback clears all status notifications and then awaits
                    // ClosePreparedBarrier when one is set.
                    _statusNotifications.DismissAll();
                    if (ClosePreparedBarrier is not null)
                        await ClosePreparedBarrier();
                });
            // The mutation subscription is disposed unless the close proceeded after a save or an
            // explicit discard; in those two cases it is left in place.
            if (result is not (ProjectTransitionResult.ProceedAfterSave or ProjectTransitionResult.ProceedAfterExplicitDiscard))
            {
                _mutationSubscription?.Dispose();
                _mutationSubscription = null;
            }
            return result;
        }

        internal ProjectScope ActiveProjectScope => _scope;

        internal string CurrentProjectRootForTest => _pathService.CurrentProjectRoot;

        internal bool IsSessionTrackerStarted => _scope.SessionTracker.IsStarted;

        internal ProjectTransitionState TransitionState => _projectLifecycle.TransitionState;

        internal DockedEditorSlot.Snapshot DockSnapshot => _dockedEditorSlot.CaptureSnapshot();

        /// <summary>
        /// Drives a scope switch whose confirmation always succeeds, builds a rootless candidate
        /// from the given project and stages rootless activation with no project root.
        /// </summary>
        internal Task<ProjectLifecycleTransitionStatus> SwitchProjectForCompositionTestAsync(
            ProjectManager project) => RunScopeSwitchAsync(
            (_, _) => Task.FromResult(true),
            _ => Task.FromResult(_projectLifecycle.CreateRootlessCandidate(project)),
            _pathService.StageRootlessActivation,
            projectRoot: null);

        /// <summary>
        /// Drives a scope switch whose confirmation always fails; the candidate factory throws if
        /// it is ever reached.
        /// </summary>
        internal Task<ProjectLifecycleTransitionStatus> CancelScopeSwitchForCompositionTestAsync()
            => RunScopeSwitchAsync(
                (_, _) => Task.FromResult(false),
                _ => throw new InvalidOperationException("A cancelled switch cannot create a candidate."),
                _pathService.StageRootlessActivation,
                projectRoot: null);

        /// <summary>
        /// Unsubscribes the settings handler before disposing the lifecycle.
        /// </summary>
        internal async ValueTask DisposeCompositionForTestAsync()
        {
            _settings.Changed -= RefreshSectionNavigation;
            await _projectLifecycle.DisposeAsync();
        }
    }
}
