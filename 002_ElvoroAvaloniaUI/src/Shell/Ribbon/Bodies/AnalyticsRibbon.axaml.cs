using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;

public partial class AnalyticsRibbon : UserControl
{
    public AnalyticsRibbon()
    {
        // Loads the paired markup; its compiled bindings expect the AnalyticsViewModel the shell
        // hands the ribbon as its context.
        InitializeComponent();
    }
}
