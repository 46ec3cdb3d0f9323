using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Export.Views;

public partial class ViewerInclusionPicker : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML, typed against the ViewerInclusionViewModel set as
    /// the data context.
    /// </summary>
    public ViewerInclusionPicker()
    {
        InitializeComponent();
    }
}
