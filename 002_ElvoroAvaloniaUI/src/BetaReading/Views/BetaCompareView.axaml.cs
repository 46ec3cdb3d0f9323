using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// The beta-reading compare dashboard — group against group, side by side.
///
/// The scope sentence is the header's first line: "you are comparing these
/// groups, on these timelines." Under it, one row per metric with the
/// groups' averages drawn on bars whose scale is that metric's own scale,
/// then what each group covers, then the places no longer in the story.
///
/// Every number here arrives already calculated.
/// </summary>
public partial class BetaCompareView : UserControl
{
    /// <summary>
    /// No DataContext is set here; the XAML compiles its bindings against BetaReadingViewModel, so
    /// whoever hosts this view must supply one.
    /// </summary>
    public BetaCompareView()
    {
        // Loads the compiled XAML, including the bar and cut-place templates.
        InitializeComponent();
    }
}
