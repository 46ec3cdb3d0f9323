using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Usage;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// Display shape for one day cell of the usage calendar: the day number, time spent, the ▲N promotions text, the signed warning delta, the word delta, the threshold intensity, and the visibility flags and select command. <see cref="Blank"/> is the same type with an empty date and every flag off.
/// </summary>
public sealed class UsageDayCellVm
{
    /// <summary>
    /// The blank cell: empty date, every visibility flag off.
    /// </summary>
    public static readonly UsageDayCellVm Blank = new();

    /// <summary>
    /// Used only for Blank, which leaves IsInMonth false, every text empty and SelectCommand null.
    /// </summary>
    private UsageDayCellVm()
    {
    }

    public UsageDayCellVm(
        DateOnly date,
        DailyUsage? usage,
        int? warningDelta,
        int? wordDelta,
        bool isToday,
        bool isSelected,
        double intensity,
        Action<DateOnly>? select)
    {
        IsInMonth = true;
        DayNumber = date.Day.ToString();
        IsToday = isToday;
        IsSelected = isSelected;
        Intensity = intensity;
        // A day counts as having data when usage exists and is not empty, even with zero active
        // seconds.
        HasData = usage is not null && !usage.IsEmpty;
        if (select is not null)
            SelectCommand = new RelayCommand(() => select(date));

        if (usage is { ActiveSeconds: > 0 })
        {
            HasTime = true;
            // Under-minute activity shows as <1m here rather than 0m, so a day with any active
            // time never reads as zero.
            TimeSpentText = UsageFormat.Duration(usage.ActiveSeconds, floorUnderMinute: false);
        }

        var promotions = usage?.TotalPromotions ?? 0;
        if (promotions > 0)
        {
            HasPromotions = true;
            // Promotions show only when positive; a null usage counts as zero.
            PromotionsText = $"{promotions}↑";
        }

        if (warningDelta is { } delta && delta != 0)
        {
            HasWarningDelta = true;
            // A negative delta already carries its minus sign, so only positive deltas get an
            // explicit plus, e.g. -3 and +3.
            WarningDeltaText = delta < 0 ? $"{delta}" : $"+{delta}";
            // A drop in warnings counts as good; a zero delta shows nothing at all.
            WarningDeltaIsGood = delta < 0;
        }

        if (wordDelta is { } words && words != 0)
        {
            HasWords = true;
            // N0 adds group separators with no decimals, e.g. 12345 reads as 12,345 words in an
            // en-US culture.
            WordsText = $"{words:N0} words";
        }
    }

    // ---- Visibility flags ----
    public bool IsInMonth { get; }
    public bool IsToday { get; }
    public bool IsSelected { get; }
    public RelayCommand? SelectCommand { get; }
    public bool HasData { get; }
    public bool HasTime { get; }
    public bool HasPromotions { get; }
    public bool HasWarningDelta { get; }
    public bool WarningDeltaIsGood { get; }
    public bool ShowWarningGood => HasWarningDelta && WarningDeltaIsGood;
    public bool ShowWarningBad => HasWarningDelta && !WarningDeltaIsGood;
    public bool HasWords { get; }

    // ---- Display text + scalars ----
    public string DayNumber { get; } = string.Empty;
    public string TimeSpentText { get; } = string.Empty;
    public string PromotionsText { get; } = string.Empty;
    public string WarningDeltaText { get; } = string.Empty;
    public string WordsText { get; } = string.Empty;

    /// <summary>
    /// The threshold step (0..1).
    /// </summary>
    public double Intensity { get; }

    /// <summary>
    /// Shade tint opacity (0.55 at intensity 1), the heatmap.
    /// </summary>
    public double ShadeOpacity => Intensity * 0.55;
}
