using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.VisualCore.Analytics.Review;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage.Rows;

/// <summary>
/// One place for how a coverage severity reads - the row's iconography and label. Defined
/// once so every coverage row speaks with one voice and a new severity means one change here,
/// not one in each row.
/// </summary>
public static class CoverageSeverityDisplay
{
    /// <summary>
    /// Any severity other than Critical or Caution, including one added later, falls back to the accent
    /// brush.
    /// </summary>
    public static IBrush Brush(ReviewSeverity severity) => ThemeBrush.Resolve(severity switch
    {
        ReviewSeverity.Critical => "SystemFillColorCriticalBrush",
        ReviewSeverity.Caution => "SystemFillColorCautionBrush",
        _ => "AccentTextFillColorPrimaryBrush",
    });

    /// <summary>An octagon warning for Critical, a warning for Caution, an info icon otherwise.</summary>
    public static string Icon(ReviewSeverity severity) => severity switch
    {
        ReviewSeverity.Critical => "warning-octagon",
        ReviewSeverity.Caution => "warning",
        _ => "info",
    };

    /// <summary>
    /// Forwards so coverage rows and other review views share one set of severity wording.
    /// </summary>
    public static string Label(ReviewSeverity severity) => ReviewSeverityDisplay.Label(severity);
}
