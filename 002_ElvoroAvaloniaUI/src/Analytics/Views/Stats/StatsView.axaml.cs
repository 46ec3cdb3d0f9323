/*
 * Avalonia user control whose layout comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Analytics.Views.Stats;

public partial class StatsView : UserControl
{
    public StatsView()
    {
        // Builds the XAML-defined content; without it the control shows nothing.
        InitializeComponent();
    }
}
