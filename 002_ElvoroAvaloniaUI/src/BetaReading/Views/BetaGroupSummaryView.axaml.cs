/*
 * Avalonia user control whose constructor loads its layout from the markup.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

public partial class BetaGroupSummaryView : UserControl
{
    public BetaGroupSummaryView()
    {
        // Without this call, the control shows no content.
        InitializeComponent();
    }
}
