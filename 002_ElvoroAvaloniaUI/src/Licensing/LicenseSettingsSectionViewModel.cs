/*
 * Backs a settings panel that shows licence status and a masked key, checks for product updates,
 * requests upgrade coupons, and runs key change and machine deactivation. Display state is rebuilt
 * by Refresh, which the constructor calls and which runs again after the key-change dialog closes
 * and after deactivation. The update, coupon and deactivation paths set IsBusy while awaiting the
 * licence service and clear it in a finally block, so it is reset even if the call throws. A
 * private flag carries the outcome of one coupon request into the next one.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>
/// ViewModel for the Licensing section inside the Settings TabControl tab.
/// Provides status display, key-change entry point, and machine deactivation.
/// </summary>
public sealed partial class LicenseSettingsSectionViewModel : ViewModelBase
{
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Set only from a coupon response that arrived: true when its status was "couponExpired", so
    /// the next coupon request passes true; any other status sets it back to false.
    /// </summary>
    private bool _acceptCurrentUpgradeOffer;

    /// <summary>
    /// Raised only by the update check, the coupon request and deactivation; ChangeLicenseKeyAsync
    /// never sets it.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isCurrentEditionUpdateAvailable;

    [ObservableProperty]
    private bool _isMajorUpgradeAvailable;

    public string InstalledVersionText =>
        $"Installed: Elvoro {ProductEdition.CurrentVersion} (major {ProductEdition.CurrentMajor})";

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _maskedKeyText = string.Empty;

    [ObservableProperty]
    private string _updateStatusText = "Select Check for updates to compare this app with the current release.";

    [ObservableProperty]
    private string _upgradeStatusText = string.Empty;

    [ObservableProperty]
    private string _upgradeActionText = "Upgrade this license";

    public LicenseSettingsSectionViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        // Filling the status and key text here means a freshly built view model already has values
        // to show before any command runs.
        Refresh();
    }

    public string LicensePageUrl => "https://vendor.example/license";

    /// <summary>
    /// Re-evaluates licence state and updates display properties.
    /// Call after returning from the key-change or activation window.
    /// </summary>
    public void Refresh()
    {
        // StatusText depends only on this evaluation; the stored key is read separately below, so
        // a key can be shown even when the status is not Licensed.
        LicenseStartupStatus status = _licenseService.EvaluateStartup();
        // Any status other than Licensed or EditionUpgradeRequired displays as not activated.
        StatusText = status switch
        {
            LicenseStartupStatus.Licensed => "Active",
            LicenseStartupStatus.EditionUpgradeRequired => "Upgrade required",
            _ => "Not activated",
        };

        // A null or empty key shows fixed text instead of being passed to
        // LicenseKeyDisplay.Masked.
        string? storedKey = _licenseService.CurrentState.LicenseKey;
        MaskedKeyText = string.IsNullOrEmpty(storedKey)
            ? "No license key on file"
            : LicenseKeyDisplay.Masked(storedKey);
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        IsBusy = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters that
            // follow run where the command started, normally the UI thread.
            ProductUpdateResult result = await _licenseService.CheckForProductUpdateAsync().ConfigureAwait(true);
            // At most one of the two flags is true; Current and any unnamed outcome, such as a
            // failed check, clear both.
            IsCurrentEditionUpdateAvailable = result.Outcome == ProductUpdateOutcome.UpdateAvailable;
            IsMajorUpgradeAvailable = result.Outcome == ProductUpdateOutcome.MajorUpgradeAvailable;
            // The default arm covers every outcome except the three named ones and reports it as a
            // connection problem.
            UpdateStatusText = result.Outcome switch
            {
                ProductUpdateOutcome.Current =>
                    $"You're up to date. Elvoro {ProductEdition.CurrentVersion} is current.",
                ProductUpdateOutcome.UpdateAvailable =>
                    $"Elvoro {result.CurrentVersion} is available for your current major edition.",
                ProductUpdateOutcome.MajorUpgradeAvailable =>
                    $"Elvoro {result.CurrentVersion} is a new major edition. Upgrade this license, or keep using major {ProductEdition.CurrentMajor}.",
                _ => "Couldn't check for updates. Check your connection and try again.",
            };
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenLatestDownload() => LicenseLinks.Open("https://vendor.example/download");

    [RelayCommand]
    private void OpenInstalledMajorDownload() =>
        LicenseLinks.Open(LicenseLinks.DownloadMajorUrl(ProductEdition.CurrentMajor));

    [RelayCommand]
    private void OpenLicensePage() => LicenseLinks.Open(LicensePageUrl);

    [RelayCommand]
    private async Task RequestUpgradeCouponAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _licenseService
                .RequestUpgradeCouponAsync(_acceptCurrentUpgradeOffer)
                .ConfigureAwait(true);
            // On a transport failure or a missing response only the status text changes; the
            // accept flag and UpgradeActionText keep their values from the previous request.
            if (result.TransportStatus != LicenseTransportStatus.Ok || result.Response is null)
            {
                UpgradeStatusText = "Can't reach the license server. Check your connection and try again.";
                return;
            }

            UpgradeStatusText = LicenseLinks.DescribeCouponStatus(result.Response);
            // For example, if the first request returns "couponExpired" the flag becomes true, the
            // next click sends true, and a "couponIssued" reply then sets it back to false.
            _acceptCurrentUpgradeOffer = result.Response.Status == "couponExpired";
            UpgradeActionText = LicenseLinks.DescribeCouponAction(result.Response);
            // Checkout opens only for an issued coupon that has a non-blank discount code; other
            // statuses only update the text.
            if (result.Response.Status == "couponIssued" && !string.IsNullOrWhiteSpace(result.Response.DiscountCode))
            {
                LicenseLinks.Open(LicenseLinks.UpgradeCheckoutUrl(result.Response.DiscountCode));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens <see cref="ActivationWindow"/> in change-license mode.
    /// Refreshes the display when the window closes (regardless of outcome).
    /// </summary>
    public async Task ChangeLicenseKeyAsync(Window owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        var vm = new ActivationViewModel(_licenseService);
        var window = new ActivationWindow(vm);

        // Close the window when activation succeeds; the dialog result is discarded
        // because we refresh after the dialog returns.
        vm.Activated += () => window.Close(true);

        // The bool result is ignored; Refresh reads the service state directly instead.
        await window.ShowDialog<bool>(owner);

        // Always refresh — user may have cancelled or activated.
        Refresh();
    }

    /// <summary>
    /// Calls <see cref="LicenseService.DeactivateThisMachineAsync"/> then refreshes display.
    /// </summary>
    public async Task DeactivateThisMachineAsync(TopLevel owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        MessageResult confirmed = await MessageDialog.ConfirmAsync(
            owner,
            "Deactivate this machine?",
            "This frees the activation slot this machine is using. Elvoro will ask for your license key again the next time it starts.",
            "Deactivate",
            null,
            MessageTone.Danger,
            "Cancel");
        // Any result other than Primary, including closing the dialog, returns before the service
        // is contacted.
        if (confirmed != MessageResult.Primary)
        {
            return;
        }

        IsBusy = true;
        bool savedLocally;
        try
        {
            // If this throws, the finally block still clears IsBusy, but Refresh and both notices
            // are skipped and the exception propagates to the caller.
            savedLocally = await _licenseService.DeactivateThisMachineAsync();
        }
        finally
        {
            IsBusy = false;
        }

        // Runs before either notice so the status and key text already show the post-deactivation
        // state while the user reads it.
        Refresh();

        if (savedLocally)
        {
            await MessageDialog.NoticeAsync(
                owner,
                "Machine deactivated",
                "This machine's activation has been cleared. Elvoro will ask for your license key the next time it starts.",
                MessageTone.Info,
                "OK");
        }
        else
        {
            // A false result leads to a warning that tells the user to deactivate again if the app
            // still shows as activated after a restart.
            await MessageDialog.NoticeAsync(
                owner,
                "Deactivation may not have saved",
                "The activation slot was freed, but this device couldn't save that change locally. If Elvoro still shows as activated after a restart, deactivate again.",
                MessageTone.Danger,
                "OK");
        }
    }
}
