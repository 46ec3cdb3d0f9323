/*
 * Holds the literal status strings used by the license wire contracts and the fixed trial
 * durations, as compile-time constants so every user shares one spelling.
 */
namespace Elvoro.License.Contracts.Wire;

public static class LicenseStatusValues
{
    /// <summary>
    /// Each value is the exact string itself, and spellings are mixed (snake_case here, camelCase
    /// from CouponIssued on), so recasing one changes the value.
    /// </summary>
    public const string Invalid = "invalid";
    public const string Revoked = "revoked";
    public const string Active = "active";
    public const string EditionUpgradeRequired = "edition_upgrade_required";
    public const string SlotsExhausted = "slots_exhausted";
    public const string Deactivated = "deactivated";
    public const string Accepted = "accepted";
    public const string Reset = "reset";
    public const string InvalidToken = "invalid_token";
    public const string TrialMissing = "trial_missing";
    public const string CouponIssued = "couponIssued";
    public const string CouponEmailed = "couponEmailed";
    public const string CouponUnavailable = "couponUnavailable";
    public const string AlreadyRedeemed = "alreadyRedeemed";
    public const string CouponExpired = "couponExpired";
    public const string PaddleUnavailable = "paddleUnavailable";
}

/// <summary>Fixed trial policy.</summary>
public static class TrialPolicy
{
    /// <summary>
    /// Thirty days, well under the 3650-day maximum.
    /// </summary>
    public const int DurationDays = 30;

    /// <summary>
    /// The largest trial duration, in days.
    /// </summary>
    public const int MaximumDurationDays = 3650;
}
