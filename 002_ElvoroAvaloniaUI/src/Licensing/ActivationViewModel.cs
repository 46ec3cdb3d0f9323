/*
 * Drives the license activation page: the activate command is enabled only while the normalized
 * key input matches the key format and no activation is running. When it runs, the raw input goes
 * to the license service, and each outcome is mapped onto StatusMessage and StatusIsError. Only a
 * successful activation raises Activated. A separate upgrade-coupon flow has its own busy flag,
 * message and action text. It carries one piece of state between requests: whether the last reply
 * reported an expired coupon. Both flows clear their busy flag in a finally block.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Elvoro.AppDomain.Licensing;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Shell;
using Elvoro.License.Contracts;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>
/// Backing logic for the <c>/activate</c> page: collect a license key, activate it against the backend,
/// and either advance into the editor (<see cref="Activated"/>) or surface an inline
/// status message for the outcome.
/// </summary>
public sealed partial class ActivationViewModel : ViewModelBase
{
    /// <summary>
    /// Fires when activation succeeds — the host navigates onward (to the editor).
    /// </summary>
    public event Action? Activated;

    private static readonly ILogger<ActivationViewModel> Log = AppLogging.CreateLoggerSafe<ActivationViewModel>();

    private readonly LicenseService _licenseService;

    /// <summary>
    /// Set only from the last coupon reply: true exactly when its status was "couponExpired", and
    /// passed into the next request. It starts false, so the first request never sets it.
    /// </summary>
    private bool _acceptCurrentUpgradeOffer;

    /// <summary>
    /// Each keystroke re-raises IsKeyFormatValid and re-queries ActivateCommand's CanExecute, so
    /// the button follows the input as it is typed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsKeyFormatValid))]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _licenseKeyInput = string.Empty;

    /// <summary>
    /// Because CanActivate also requires !IsBusy, the command disables itself while an activation
    /// is in flight and re-enables when the flag clears.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _isUpgradeBusy;

    [ObservableProperty]
    private string? _upgradeStatusMessage;

    [ObservableProperty]
    private string _upgradeActionText = "Upgrade this license";

    public ActivationViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
    }

    /// <summary>Where to buy/manage keys.</summary>
    public string BuySiteUrl => "https://shop.example";

    /// <summary>True once the typed input matches the canonical key shape — drives the button enable state.</summary>
    public bool IsKeyFormatValid => LicenseKeyFormat.IsValidNormalizedFormat(LicenseKeyFormat.Normalize(LicenseKeyInput));

    /// <summary>
    /// Both checks must pass. For example, empty input fails the format check even when idle.
    /// </summary>
    private bool CanActivate() => IsKeyFormatValid && !IsBusy;

    [RelayCommand]
    private void OpenBuySite()
    {
        // End-user action (the store page).
        LicenseLinks.Open(BuySiteUrl);
    }

    [RelayCommand]
    private void OpenLicensePage()
    {
        LicenseLinks.Open("https://shop.example/license");
    }

    [RelayCommand]
    private async Task RequestUpgradeCouponAsync()
    {
        IsUpgradeBusy = true;
        // Clears the previous reply's text so a stale message isn't shown while the new request
        // runs.
        UpgradeStatusMessage = null;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property setters below
            // raise change notifications there.
            var result = await _licenseService
                .RequestUpgradeCouponAsync(_acceptCurrentUpgradeOffer)
                .ConfigureAwait(true);

            // A transport failure and a missing response body both show the same unreachable
            // message, and the offer flag and action text stay as they were.
            if (result.TransportStatus != LicenseTransportStatus.Ok || result.Response is null)
            {
                UpgradeStatusMessage = "Can't reach the license server. Check your connection and try again.";
                return;
            }

            UpgradeStatusMessage = LicenseLinks.DescribeCouponStatus(result.Response);
            // Any status other than "couponExpired" resets the flag to false.
            _acceptCurrentUpgradeOffer = result.Response.Status == "couponExpired";
            UpgradeActionText = LicenseLinks.DescribeCouponAction(result.Response);
            // Checkout opens only for an issued coupon with a non-blank discount code. Every other
            // status just shows its description.
            if (result.Response.Status == "couponIssued" && !string.IsNullOrWhiteSpace(result.Response.DiscountCode))
            {
                LicenseLinks.Open(LicenseLinks.UpgradeCheckoutUrl(result.Response.DiscountCode!));
            }
        }
        finally
        {
            // There is no catch here, so an exception from the service still propagates, but the
            // busy flag is cleared first.
            IsUpgradeBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        IsBusy = true;
        StatusMessage = null;
        // Resets the status so a failed earlier attempt's error doesn't linger during the new one.
        StatusIsError = false;

        try
        {
            // The input is passed as typed, not the normalized form used for the format check.
            var result = await _licenseService.ActivateAsync(LicenseKeyInput);
            ApplyResult(result);
        }
        catch (Exception ex)
        {
            // Defensive: never let an unexpected exception escape the event handler (which
            // would crash the app). Network/transport failures are already reported via the
            // result, so anything here is a genuine surprise.
            Log.LogError("License activation failed unexpectedly ({ExceptionType}).", ex.GetType().Name);
            // Shown only for exceptions. Transport failures arrive as an outcome handled in
            // ApplyResult.
            StatusIsError = true;
            StatusMessage = "Something went wrong while activating. Please try again.";
        }
        finally
        {
            // Clearing the flag re-queries CanExecute, re-enabling the button.
            IsBusy = false;
        }
    }

    private void ApplyResult(ActivationResult result)
    {
        // Only Active raises Activated. Any unlisted outcome hits default and leaves the status
        // cleared by ActivateAsync.
        switch (result.Outcome)
        {
            case ActivationOutcome.Active:
                StatusIsError = false;
                StatusMessage = "Activated.";
                // Raised after the success text is set, so listeners see the final status.
                Activated?.Invoke();
                break;

            case ActivationOutcome.Invalid:
                StatusIsError = true;
                StatusMessage = "That license key isn't recognized. Double-check it and try again.";
                break;

            case ActivationOutcome.Revoked:
                StatusIsError = true;
                StatusMessage = "This license has been revoked. Reset your activations at the website's /license page.";
                break;

            case ActivationOutcome.SlotsExhausted:
                StatusIsError = true;
                // With ActiveSlots 3 and MaxSlots 3 the text reads "already has 3 of 3 machines
                // activated".
                StatusMessage =
                    $"This license already has {result.ActiveSlots} of {result.MaxSlots} machines activated. " +
                    "Reset your activations at the website's /license page.";
                break;

            case ActivationOutcome.Offline:
                StatusIsError = true;
                StatusMessage = "Can't reach the license server. Check your connection and try again.";
                break;

            case ActivationOutcome.Untrusted:
                StatusIsError = true;
                StatusMessage = "The license server's response couldn't be verified. Please try again.";
                break;

            // Treated as an error even though the server accepted the key, and Activated is not
            // raised, so the page stays put.
            case ActivationOutcome.NotPersisted:
                StatusIsError = true;
                StatusMessage =
                    "Activated on the server, but this device couldn't save the license locally. " +
                    "Elvoro will ask you to activate again the next time it starts.";
                break;

            case ActivationOutcome.EditionUpgradeRequired:
                StatusIsError = true;
                // When IssuedMajor is 2 the text says "major edition 2". When it is null it falls
                // back to "an older edition".
                var edition = result.IssuedMajor?.ToString() ?? "an older edition";
                StatusMessage =
                    $"This key unlocks major edition {edition}. " +
                    "Upgrade your license at shop.example, then try again.";
                break;

            default:
                break;
        }
    }
}
