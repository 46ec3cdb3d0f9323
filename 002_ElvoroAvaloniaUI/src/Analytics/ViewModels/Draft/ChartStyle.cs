namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;

/// <summary>
/// How the draft overview plots its points.
/// </summary>
public enum ChartStyle
{
    Line,
    Bar,
}
