using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Analytics.Views.Stats;

/// <summary>
/// Code-behind only loads the XAML; all figures come from bindings.
/// </summary>
public class StatsView : UserControl
{
    public StatsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
