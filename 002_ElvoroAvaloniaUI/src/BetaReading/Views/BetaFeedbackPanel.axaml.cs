using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// Feedback panel hosting layer tabs, the current section's header, metric
/// sliders, guided questions, comments, and marked passages.
/// </summary>
public partial class BetaFeedbackPanel : UserControl
{
    public BetaFeedbackPanel()
    {
        // InitializeComponent loads the panel's markup; the bindings there expect the section's
        // BetaReadingViewModel as DataContext, inherited from the review surface.
        InitializeComponent();
    }
}
