using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;

public partial class AnalyticsRibbon : UserControl
{
    public AnalyticsRibbon()
    {
        // Loads the paired markup; its compiled bindings expect an AnalyticsRibbonViewModel
        // DataContext.
        InitializeComponent();
    }
}
