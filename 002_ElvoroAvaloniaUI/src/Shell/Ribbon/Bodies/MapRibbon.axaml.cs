using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;

/// <summary>
/// Map contextual-ribbon body: the MAP, PLACE, TIMELINE, TYPES, TRACK and STORY groups,
/// plus an overflow popup that repeats them for narrow windows.
/// </summary>
public partial class MapRibbon : UserControl
{
    /// <summary>
    /// Parameterless constructor lets the XAML loader and designer create this control.
    /// </summary>
    public MapRibbon()
    {
        // Loads the markup; bindings compile against MapRibbonViewModel.
        InitializeComponent();
    }
}
