namespace Elvoro.AvaloniaUI.Shell.Ribbon.Bodies;

using Avalonia.Controls;

/// <summary>Ribbon body for the Corkboard workspace.</summary>
public partial class CorkboardRibbon : UserControl
{
    /// <summary>
    /// Loads the AXAML layout; its bindings expect a CorkboardViewModel DataContext.
    /// </summary>
    public CorkboardRibbon() => InitializeComponent();
}
