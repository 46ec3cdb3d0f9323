using System.Diagnostics;
using Elvoro.License.Contracts.Wire;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>
/// The pages of the license + download site, the wording for upgrade-coupon outcomes,
/// and the browser handoff that opens them.
/// </summary>
internal static class LicenseLinks
{
    internal const string DefaultUpgradeActionText = "Upgrade this license";

    internal const string BuySiteBaseUrl = "https://story-desk.example";

    internal const string LicensePageUrl = "https://story-desk.example/license";
    private const string UpgradePageUrl = "https://story-desk.example/upgrade";

    internal const string DownloadPageUrl = "https://story-desk.example/download";

    /// <summary>The download page for a stated edition major. A non-positive major
    /// fails loudly.</summary>
    internal static string DownloadMajorUrl(int editionMajor)
    {
        // Callers pass SupportedEditionMajor ?? 1, so only an issued major of zero or below
        // reaches this throw.
        if (editionMajor <= 0)
            throw new ArgumentOutOfRangeException(nameof(editionMajor));
        return DownloadPageUrl + "?major=" + editionMajor;
    }

    internal static string UpgradeCheckoutUrl(string discountCode)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(discountCode);
        // The code goes in the fragment, so it stays in the browser and is not sent to the server
        // in the request. For example, "AB 12" becomes "#code=AB%2012".
        return UpgradePageUrl + "#code=" + Uri.EscapeDataString(discountCode.Trim());
    }

    internal static string DescribeCouponStatus(CouponResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        // Guard order matters: a couponIssued response lacking a discount code falls through to
        // the generic connection message.
        return response.Status switch
        {
            "couponIssued" when !string.IsNullOrWhiteSpace(response.DiscountCode)
                && response.DiscountPercent is { } pct && response.CurrentMajor is { } major
                => $"{pct}% off major {major} — opening checkout…",
            "couponIssued" when !string.IsNullOrWhiteSpace(response.DiscountCode)
                => "Discount applied — opening checkout…",
            "couponEmailed"
                => "A discount code has been emailed to this license's owner address.",
            "alreadyRedeemed"
                => "This key's upgrade discount has already been used.",
            "couponExpired" when response.DiscountPercent is { } pct
                => $"Your previous coupon expired and was not replaced. Select “Request the {pct}% upgrade discount” if you want the current offer.",
            "couponExpired"
                => "Your previous coupon expired and was not replaced. Request the current upgrade offer separately if you want it.",
            "couponUnavailable"
                => "No upgrade discount is available for this license right now.",
            "paddleUnavailable"
                => "Checkout isn't available right now. Try again shortly.",
            _ => "Couldn't check for an upgrade discount. Check your connection and try again."
        };
    }

    /// <summary>Names the upgrade action to match the coupon state: an expired coupon's
    /// re-request reads "Request the N% upgrade discount", never "Upgrade this license".</summary>
    internal static string DescribeCouponAction(CouponResponse? response) => response?.Status switch
    {
        "couponExpired" when response.DiscountPercent is { } pct
            => $"Request the {pct}% upgrade discount",
        "couponExpired"
            => "Request the current upgrade discount",
        _ => DefaultUpgradeActionText
    };

    /// <summary>
    /// Callers get no signal if the browser cannot be launched, so any fallback must not rely on
    /// this call succeeding.
    /// </summary>
    internal static void Open(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        try
        {
            // UseShellExecute must be true so the operating system opens the URL in the default
            // browser instead of treating it as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch
        {
            // The caller holds the URL; a failed handoff surfaces nothing more.
        }
    }
}
