using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Library.Views.Editors;

/// <summary>
/// Side-pane editor for a dropped Marker—name, colour and icon picker,
/// with icon colour and line thickness options.
/// </summary>
public partial class MarkerEditorView : UserControl
{
    public MarkerEditorView()
    {
        // Loads the compiled XAML; the caller must set a MarkerEditorViewModel as DataContext.
        InitializeComponent();
    }
}
