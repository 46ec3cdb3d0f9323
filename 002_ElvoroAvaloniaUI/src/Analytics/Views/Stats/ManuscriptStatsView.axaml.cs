/*
 * Code-behind for a user control whose layout is defined in XAML.
 */
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Analytics.Views.Stats;

public partial class ManuscriptStatsView : UserControl
{
    public ManuscriptStatsView()
    {
        // Builds the XAML-defined children, which do not exist before this call.
        InitializeComponent();
    }
}
