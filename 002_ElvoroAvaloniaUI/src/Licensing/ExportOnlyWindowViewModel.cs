/*
 * Drives the export-only screen shown at startup when the app cannot open fully. The constructor
 * sorts the startup status into edition upgrade, pending verification or plain activation, picks
 * the wording and the trial offer, and starts a background retry loop when verification is
 * pending. Activation, the retry and trial commands, and the timed retries all end in
 * CompleteHandoff, which detaches the shell and activation handlers and raises LicenseConfirmed at
 * most once. Window-title changes on the shell refresh the shown project name.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Shared;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>
/// Dismissal happens after activation or a confirmed full startup gate, never by closing the window.
/// </summary>
public sealed partial class ExportOnlyWindowViewModel : Shell.ViewModelBase
{
    /// <summary>
    /// Raised only from CompleteHandoff, after activation or a Licensed or TrialActive status, and
    /// never more than once.
    /// </summary>
    public event Action? LicenseConfirmed;

    private readonly LicenseService _licenseService;
    private readonly SubscriptionBag _subscriptions = new();
    /// <summary>
    /// Set by CompleteHandoff; it blocks a second LicenseConfirmed and stops the retry loop at its
    /// next check.
    /// </summary>
    private bool _handoffCompleted;
    /// <summary>
    /// Backs CanStartTrial so that SetProperty raises change notification when the trial offer
    /// appears or disappears.
    /// </summary>
    private bool _canStartTrial;

    [ObservableProperty]
    private string? _verificationStatusMessage;
    [ObservableProperty]
    private string _projectDisplayName;

    public ExportOnlyWindowViewModel(
        Shell.MainWindowViewModel shell,
        LicenseService licenseService,
        LicenseStartupStatus startupStatus = LicenseStartupStatus.NeedsActivation)
    {
        Shell = shell ?? throw new ArgumentNullException(nameof(shell));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        Shell.ShowStartupLanding(showTutorial: false);
        Activation = new ActivationViewModel(licenseService);

        IsEditionUpgradeRequired = startupStatus == LicenseStartupStatus.EditionUpgradeRequired;
        // Null unless an upgrade is required; every reader falls back to major 1 when it is null.
        SupportedEditionMajor = IsEditionUpgradeRequired
            ? licenseService.CurrentState.IssuedMajor
            : null;
        // An edition upgrade also counts as pending verification, so the upgrade screen starts the
        // retry loop too.
        IsVerificationRequired = startupStatus == LicenseStartupStatus.RequiresConnection
            || IsEditionUpgradeRequired
            || licenseService.IsReconciliationPending;
        // The trial is offered only for a plain NeedsActivation status, never while verification
        // or an upgrade is pending.
        CanStartTrial = licenseService.FreeTrialsEnabled &&
            startupStatus == LicenseStartupStatus.NeedsActivation &&
            !licenseService.HasRecordedTrial() &&
            !licenseService.CurrentState.TrialForfeitedByRevocation;
        // Precedence is upgrade, then verification, then expired trial; a RequiresConnection
        // status with an expired trial shows the verification wording.
        FloorIdentityMessage = IsEditionUpgradeRequired
            ? "This license needs a major-version upgrade."
            : IsVerificationRequired
                ? "Elvoro needs to verify access online. Export only until then."
                : licenseService.HasExpiredTrial()
                    ? "Your free trial has ended. Export only."
                    : "Export only";
        FloorDetailMessage = IsEditionUpgradeRequired
            ? $"This key unlocks major {SupportedEditionMajor ?? 1}. Upgrade it for major {ProductEdition.CurrentMajor}, or download the supported older app."
            : IsVerificationRequired
                ? "Connect to the internet and retry. A successful check restores the full app immediately."
                : "Everything above exports for real. Enter your key to unlock writing and planning."
            ;
        // For a root of "C:\Books\Novel\" the name shown is "Novel".
        _projectDisplayName = ResolveProjectDisplayName(Shell.CurrentProjectRoot);

        // Both subscriptions are dropped together by UnsubscribeAll in CompleteHandoff.
        _subscriptions.Add(
            () => Activation.Activated += OnActivated,
            () => Activation.Activated -= OnActivated);
        _subscriptions.Add(
            () => Shell.PropertyChanged += OnShellPropertyChanged,
            () => Shell.PropertyChanged -= OnShellPropertyChanged);

        if (IsVerificationRequired)
        {
            // The task is not awaited; it runs until a handoff completes.
            _ = RunPendingVerificationRetriesAsync();
        }
    }

    public Shell.MainWindowViewModel Shell { get; }
    public ActivationViewModel Activation { get; }
    public string FloorIdentityMessage { get; }
    public string FloorDetailMessage { get; }
    public int? SupportedEditionMajor { get; }
    public string SupportedEditionDownloadLabel =>
        $"Download Elvoro major {SupportedEditionMajor ?? 1}";

    [RelayCommand]
    private void OpenSupportedEditionDownload()
    {
        // A null major falls back to 1, a positive value that DownloadMajorUrl accepts.
        LicenseLinks.Open(LicenseLinks.DownloadMajorUrl(SupportedEditionMajor ?? 1));
    }

    /// <summary>
    /// True when startup is waiting on online verification, an edition upgrade is required,
    /// or <see cref="LicenseService.IsReconciliationPending"/> is set.
    /// </summary>
    public bool IsVerificationRequired { get; }

    public bool IsEditionUpgradeRequired { get; }

    public bool CanStartTrial
    {
        get => _canStartTrial;
        private set => SetProperty(ref _canStartTrial, value);
    }

    [RelayCommand]
    private async Task RetryVerificationAsync()
    {
        LicenseStartupStatus status = await _licenseService.EvaluateStartupAsync();
        // Only a status that opens the full app (a license or a running trial) dismisses this
        // screen.
        if (status is LicenseStartupStatus.Licensed or LicenseStartupStatus.TrialActive)
        {
            CompleteHandoff();
            return;
        }

        // Exhausted activation slots take precedence over the upgrade and connection wording.
        VerificationStatusMessage = _licenseService.HandoffSlotsExhausted is { } slots
            ? $"This upgrade key already has {slots.ActiveSlots} of {slots.MaxSlots} machines activated. Reset your activations at the website's /license page."
            : status == LicenseStartupStatus.EditionUpgradeRequired
                ? $"This key needs a major-version upgrade before Elvoro {ProductEdition.CurrentMajor} can unlock writing."
            : "Elvoro still couldn't verify this license. Check your connection and try again.";
    }

    [RelayCommand]
    private async Task StartTrialAsync()
    {
        LicenseStartupStatus status = await _licenseService.StartTrialAsync();
        // Recomputed after the attempt so that a trial now recorded hides the offer; the
        // startup-status condition from the constructor is not applied here.
        CanStartTrial = _licenseService.FreeTrialsEnabled &&
            !_licenseService.HasRecordedTrial() &&
            !_licenseService.CurrentState.TrialForfeitedByRevocation;
        if (status is LicenseStartupStatus.Licensed or LicenseStartupStatus.TrialActive)
        {
            CompleteHandoff();
            return;
        }

        // A recorded trial after a failed start means the trial was used up, not that the network
        // failed.
        VerificationStatusMessage = _licenseService.HasRecordedTrial()
            ? "This installation's free trial has already ended. Enter a license key to continue."
            : "Elvoro couldn't start the trial. Check your connection and try again.";
    }

    private void OnActivated() => CompleteHandoff();

    private void CompleteHandoff()
    {
        // Activation, both commands and the retry loop can each reach this point, so only the
        // first call does anything.
        if (_handoffCompleted) return;
        _handoffCompleted = true;
        _subscriptions.UnsubscribeAll();
        LicenseConfirmed?.Invoke();
    }

    private async Task RunPendingVerificationRetriesAsync()
    {
        while (!_handoffCompleted)
        {
            // The delay comes first, so the first automatic check runs one interval after
            // construction.
            await Task.Delay(LicenseService.PendingNetworkRetryInterval);
            LicenseStartupStatus status = await _licenseService.EvaluateStartupAsync();
            if (status is LicenseStartupStatus.Licensed or LicenseStartupStatus.TrialActive)
            {
                CompleteHandoff();
                return;
            }
        }
    }

    private void OnShellPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only WindowTitle changes trigger a refresh, and CurrentProjectRoot is read again at that
        // moment.
        if (e.PropertyName == nameof(Shell.WindowTitle))
        {
            ProjectDisplayName = ResolveProjectDisplayName(Shell.CurrentProjectRoot);
        }
    }

    private static string ResolveProjectDisplayName(string? projectRoot)
    {
        if (string.IsNullOrWhiteSpace(projectRoot)) return "Untitled project";
        // Trimming the trailing separator first makes "C:\Books\Novel\" yield "Novel" instead of
        // an empty name.
        var fileName = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectRoot));
        // A bare root such as "C:\" has no file name, so the full root is shown.
        return string.IsNullOrEmpty(fileName) ? projectRoot : fileName;
    }
}
