/*
 * Manages the shell's notification banners and exposes internal hooks that swap in dialogs,
 * choosers and launchers. Each banner is keyed by a kind string, and UpsertBanner and
 * DismissBanner keep at most one entry per kind in Banners. Save health, backup failures, license
 * verification, trial days and product-update results each map to one kind, and each has a refresh
 * or handler method. Fields marked ObservableProperty are turned by the CommunityToolkit.Mvvm
 * source generator into properties that raise change notifications.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Analytics.ViewModels;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AvaloniaUI.Export.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Map.ViewModels;
using Elvoro.AvaloniaUI.Guidance;
using Elvoro.AvaloniaUI.Shared.Reordering;
using Elvoro.AvaloniaUI.Workspace.ViewModels;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Import;
using Elvoro.AppDomain.Settings;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Shell.Files;
using Elvoro.AvaloniaUI.Shell.Notifications;
using Elvoro.AvaloniaUI.Text.Spelling;
using Elvoro.AvaloniaUI.Licensing;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.AvaloniaUI.Effects;

namespace Elvoro.AvaloniaUI.Shell;

public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    /// <summary>
    /// Banner kind keys. UpsertBanner and DismissBanner match on these exact strings, so two
    /// banners with the same kind cannot both be shown.
    /// </summary>
    private const string SaveFailureBannerKind = "SaveFailure";
    private const string BackupFailureBannerKind = "BackupFailure";
    private const string LicenseReverificationBannerKind = "LicenseReverification";
    private const string TrialBannerKind = "Trial";
    private const string ProductUpdateBannerKind = "ProductUpdate";
    /// <summary>
    /// Cutoff for the trial banner. A trial with this many days left or fewer gets a dismissible
    /// banner, and a longer one gets a persistent banner.
    /// </summary>
    private const int PersistentTrialBannerThresholdDays = 7;

    /// <summary>
    /// Latch for the backup-failure banner. It is set the first time a failure is reported, and
    /// later failures are ignored after that, even once the user has dismissed the banner. Nothing
    /// here clears it.
    /// </summary>
    private bool _backupFailureBannerShown;

    /// <summary>
    /// User-facing message for the offline-verification warning banner.
    /// </summary>
    internal const string LicenseReverificationBannerMessage =
        "Couldn't verify your license recently. Elvoro will retry when you're online.";

    private const string AppName = "Elvoro";
    private readonly Analytics.ViewModels.Docking.DockedEditorSlot _dockedEditorSlot;
    private readonly ProjectPathService _pathService;
    private readonly ProjectLifecycleService _projectLifecycle;
    private readonly IStatusNotificationService _statusNotifications;
    private readonly ILogger<MainWindowViewModel> _log;

    /// <summary>
    /// Both are nullable and not readonly, so they can be attached and released after construction,
    /// unlike the injected services above.
    /// </summary>
    private IMutationEvents? _mutationEvents;
    private IDisposable? _mutationSubscription;
    private readonly ISpellChecker _spellChecker;
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Flag for whether session tracking has started, so it can begin only once.
    /// </summary>
    private bool _sessionTrackingStarted;
    private readonly ISettingsService _settings;
    private readonly IThemeService _themeService;

    [ObservableProperty]
    private bool _isBackingUp;

    [ObservableProperty]
    private bool _isStartupLandingVisible;

    [ObservableProperty]
    private bool _isStartupTutorialVisible;

    [ObservableProperty]
    private bool _isProjectUnsafe;

    /// <summary>
    /// Starts as Healthy, so no save-failure banner is shown until a different health value
    /// arrives.
    /// </summary>
    [ObservableProperty]
    private ProjectSaveHealth _saveHealth = ProjectSaveHealth.Healthy;

    private ProjectManager? _project;
    private ProjectScope? _scope;

    private DesktopGuidedTourViewModel? _desktopGuide;
    /// <summary>
    /// Smallest pan distance in pixels that the guided tour will apply.
    /// </summary>
    private const int MinimumGuidePanPx = 16;

    private bool _hasResolvedStartupProject;

    [ObservableProperty]
    private bool _isQuickOpenOpen;

    private bool _filingNudgeShown;

    private SceneEditorViewModel? _wiredWorkspaceEditor;
    private Guid _presentedWorkspaceId;

    [ObservableProperty]
    private AnalyticsViewModel? _analytics;

    [ObservableProperty]
    private BetaReadingViewModel? _betaReading;

    [ObservableProperty]
    private WorkspaceCanvasViewModel? _canvas;

    /// <summary>
    /// Unlike the other feature view models, Export is not nullable, so it is expected to be set at
    /// all times.
    /// </summary>
    [ObservableProperty]
    private ExportViewModel _export;

    [ObservableProperty]
    private CorkboardViewModel? _corkboard;


    [ObservableProperty]
    private LibraryViewModel? _library;


    [ObservableProperty]
    private MapViewModel? _map;


    private ReorderableNavigationItem? _selectedSectionNavigationItem;

    private EditorHistoryViewModelBase? _wiredLibraryEditor;

    /// <summary>
    /// Scans Banners in order and removes the first entry whose Kind matches, then stops. If no
    /// banner matches, nothing changes. Because UpsertBanner keeps at most one banner per kind,
    /// removing the first match clears that kind completely.
    /// </summary>
    internal void DismissBanner(string kind)
    {
        for (int i = 0; i < Banners.Count; i++)
        {
            if (Banners[i].Kind == kind)
            {
                Banners.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Replaces an existing banner of the same kind at its current index, so its position in the
    /// list stays the same. A new kind is appended at the end. Example: with [Trial, SaveFailure],
    /// upserting a new Trial banner replaces index 0 and leaves the order as it is.
    /// </summary>
    private void UpsertBanner(ShellBanner banner)
    {
        for (int i = 0; i < Banners.Count; i++)
        {
            if (Banners[i].Kind == banner.Kind)
            {
                Banners[i] = banner;
                return;
            }
        }

        Banners.Add(banner);
    }

    /// <summary>
    /// Healthy and Saving both mean saving still works, so any earlier failure banner is cleared.
    /// Every other state, including ones added to ProjectSaveHealth later, shows the banner.
    /// </summary>
    private void OnSaveHealthChangedForBanner(ProjectSaveHealth health)
    {
        if (health is ProjectSaveHealth.Healthy or ProjectSaveHealth.Saving)
        {
            DismissBanner(SaveFailureBannerKind);
            return;
        }

        // The discard arm covers every unhealthy state other than Conflict and Unsafe with a
        // generic message.
        string message = health switch
        {
            ProjectSaveHealth.Conflict =>
                "Your latest changes are not being saved to disk. The project changed outside Elvoro.",
            ProjectSaveHealth.Unsafe =>
                "Your latest changes are not being saved to disk. An internal consistency check failed.",
            _ => "Your latest changes are not being saved to disk.",
        };

        // The banner cannot be dismissed. Its buttons run the existing Save and Save As commands,
        // so the only way to clear it is a save that brings health back to Healthy or Saving.
        UpsertBanner(new ShellBanner(
            SaveFailureBannerKind,
            message,
            primaryActionLabel: "Retry Save",
            primaryAction: () => SaveCommand.Execute(null),
            secondaryActionLabel: "Save As…",
            secondaryAction: () => SaveAsCommand.Execute(null),
            isDismissible: false));
    }

    private void OnBackupOrCleanupFailed()
    {
        if (_backupFailureBannerShown)
        {
            return;
        }

        _backupFailureBannerShown = true;
        // The Dismiss action is a secondary button rather than isDismissible, so the only way to
        // remove the banner is this explicit action.
        UpsertBanner(new ShellBanner(
            BackupFailureBannerKind,
            "Project backups are failing. Your recovery copies are stale.",
            primaryActionLabel: "Open Backup Settings",
            primaryAction: OpenSettings,
            secondaryActionLabel: "Dismiss",
            secondaryAction: () => DismissBanner(BackupFailureBannerKind),
            isDismissible: false));
    }

    /// <summary>
    /// RelayCommand generates RetryLicenseVerificationCommand from this method. Any exception from
    /// evaluation is caught, so the banner refresh below runs whether or not verification
    /// succeeded, and it reflects whatever state the license service reached.
    /// </summary>
    [RelayCommand]
    private async Task RetryLicenseVerificationAsync()
    {
        try
        {
            await _licenseService.EvaluateStartupAsync();
        }
        catch
        {
        }

        RefreshLicenseReverificationBanner();
    }

    /// <summary>
    /// Shows the offline-verification warning banner with a retry action while it is due,
    /// and dismisses it otherwise.
    /// </summary>
    internal void RefreshLicenseReverificationBanner()
    {
        // The trial banner is refreshed first, so every license-banner refresh also updates the
        // trial banner, including refreshes that return early.
        RefreshTrialBanner();
        if (!_licenseService.IsOfflineVerificationBannerDue())
        {
            DismissBanner(LicenseReverificationBannerKind);
            return;
        }

        UpsertBanner(new ShellBanner(
            LicenseReverificationBannerKind,
            LicenseReverificationBannerMessage,
            primaryActionLabel: "Retry Now",
            primaryAction: () => RetryLicenseVerificationCommand.Execute(null),
            isDismissible: false));
    }

    /// <summary>Show a banner for an available product update, or dismiss it when there is none.</summary>
    internal void RefreshProductUpdateBanner(ProductUpdateResult result)
    {
        // Throws ArgumentNullException when result is null, before any banner changes.
        ArgumentNullException.ThrowIfNull(result);
        // Both update outcomes share one banner kind, so an upgrade notice replaces an earlier
        // plain-update notice and the reverse. The major-upgrade case is checked first and
        // returns.
        if (result.Outcome == ProductUpdateOutcome.MajorUpgradeAvailable)
        {
            UpsertBanner(new ShellBanner(
                ProductUpdateBannerKind,
                $"Elvoro {result.CurrentVersion} is available as major {result.CurrentEditionMajor}. " +
                $"Upgrade your license, or keep using major {ProductEdition.CurrentMajor}.",
                primaryActionLabel: "Review upgrade",
                primaryAction: OpenLicenseSettings,
                secondaryActionLabel: $"Major {ProductEdition.CurrentMajor} download",
                secondaryAction: () => LicenseLinks.Open(LicenseLinks.DownloadMajorUrl(ProductEdition.CurrentMajor)),
                isDismissible: false));
            return;
        }

        if (result.Outcome == ProductUpdateOutcome.UpdateAvailable)
        {
            UpsertBanner(new ShellBanner(
                ProductUpdateBannerKind,
                $"Elvoro {result.CurrentVersion} is available for your current major edition. Updates never install automatically.",
                primaryActionLabel: "Download update",
                primaryAction: () => LicenseLinks.Open("https://downloads.product.example/download"),
                isDismissible: false));
            return;
        }

        // Any other outcome removes an update banner shown earlier.
        DismissBanner(ProductUpdateBannerKind);
    }

    private void RefreshTrialBanner()
    {
        // Null means there is no trial, so the banner is removed. Otherwise the value is shown as
        // the number of days left.
        int? days = _licenseService.TrialDaysRemaining();
        if (days is not { } remaining)
        {
            DismissBanner(TrialBannerKind);
            return;
        }

        // The banner only stays persistent (no dismiss button) while more than 7 days remain. At
        // 8 days it is persistent, and at 7 or fewer it can be dismissed.
        UpsertBanner(new ShellBanner(
            TrialBannerKind,
            $"Trial · {remaining} days left",
            primaryActionLabel: "Buy or enter key",
            primaryAction: OpenLicenseSettings,
            isDismissible: remaining <= PersistentTrialBannerThresholdDays));
    }

    /// <summary>
    /// Optional delegates, null by default, that other code inside the assembly can set to run at
    /// specific points during scope, Save As, retirement and close.
    /// </summary>
    internal Action? ScopePresentationApplyFault { get; set; }

    internal Action? SaveAsInstallationApplyFault { get; set; }
    internal Action? SaveAsInstallationRollbackFault { get; set; }
    internal Action? ScopeCommitNotificationFault { get; set; }
    internal Func<Task>? SaveAsCandidateAdmissionBarrier { get; set; }

    internal Action? RootlessRetirementFault { get; set; }

    /// <summary>
    /// Optional callback that receives an exception and returns a Task for the caller to await.
    /// </summary>
    internal Func<Exception, Task>? SqliteFailureReporter { get; set; }

    internal Func<Task>? ClosePreparedBarrier { get; set; }

    /// <summary>
    /// Stores nothing itself. It reads and writes the lifecycle service's property directly.
    /// </summary>
    internal string? EmergencyRecoveryDirectory
    {
        get => _projectLifecycle.EmergencyRecoveryDirectory;
        set => _projectLifecycle.EmergencyRecoveryDirectory = value;
    }

    internal Dialogs.IProjectWriteConflictDialog WriteConflictDialog
    {
        get => _writeConflictDialog;
        // These dialog setters reject null with ArgumentNullException, so the dialog properties
        // can never hold null once set.
        set => _writeConflictDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal Dialogs.IProjectRecoveryDialog ProjectRecoveryDialog
    {
        get => _projectRecoveryDialog;
        set => _projectRecoveryDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Optional chooser that takes the owner window, a string and a cancellation token, and returns
    /// the chosen path.
    /// </summary>
    internal Func<Avalonia.Controls.Window, string, System.Threading.CancellationToken, Task<string>>?
        RecoveryDestinationChooser { get; set; }

    internal Dialogs.ICloseFailureDialog CloseFailureDialog
    {
        get => _closeFailureDialog;
        set => _closeFailureDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal Dialogs.IRecentProjectFailureDialog RecentProjectFailureDialog
    {
        get => _recentProjectFailureDialog;
        set => _recentProjectFailureDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal Dialogs.IUnsafeProjectCloseDialog UnsafeProjectCloseDialog
    {
        get => _unsafeProjectCloseDialog;
        set => _unsafeProjectCloseDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    internal Dialogs.INewProjectTemplateDialog NewProjectTemplateDialog
    {
        get => _newProjectTemplateDialog;
        set => _newProjectTemplateDialog = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>
    /// Optional overrides for file and folder choosers. They are null unless set, and each takes
    /// the owner window.
    /// </summary>
    internal Func<Avalonia.Controls.Window, string, Task<string?>>? ManuscriptDocumentChooserOverride { get; set; }
    internal Func<Avalonia.Controls.Window, string, Task<string?>>? ScrivenerProjectChooserOverride { get; set; }

    internal Func<Avalonia.Controls.Window, Task<ScrivenerImportScope?>>? ScrivenerImportScopeChooserOverride { get; set; }
    /// <summary>
    /// Optional project path to use at startup in place of the normal startup project.
    /// </summary>
    internal string? StartupProjectPathOverride { get; set; }
    /// <summary>
    /// Optional launcher overrides. Each takes a path or a new-project selection and returns a
    /// bool.
    /// </summary>
    internal Func<string, bool>? NewWindowLauncherOverride { get; set; }
    internal Func<string, bool>? NewRootlessWindowLauncherOverride { get; set; }
    internal Func<string, bool>? NewRootlessWindowSaveAsLauncherOverride { get; set; }
    internal Func<Dialogs.NewProjectSelection, bool>? NewProjectWindowLauncherOverride { get; set; }
    internal Func<Avalonia.Controls.Window, Task<string?>>? OpenProjectRootChooserOverride { get; set; }
    internal Func<Avalonia.Controls.Window, Task<string?>>? SaveAsRootChooserOverride { get; set; }
    /// <summary>
    /// Optional override for the notice shown when the same project is already open.
    /// </summary>
    internal Func<Avalonia.Controls.Window, Task>? SameProjectAlreadyOpenNoticeOverride { get; set; }

    /// <summary>
    /// The setter is private, so only this class can record that an unsafe close was approved.
    /// </summary>
    internal bool HasApprovedUnsafeClose { get; private set; }
}
