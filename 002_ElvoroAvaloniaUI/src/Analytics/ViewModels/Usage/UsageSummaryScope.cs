namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Usage;

/// <summary>
/// The span the usage summary pill counts over.
/// </summary>
public enum UsageSummaryScope
{
    Today,
    Month,
    Year,
    Total,
}
