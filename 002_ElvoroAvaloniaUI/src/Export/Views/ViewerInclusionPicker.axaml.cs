using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Elvoro.AvaloniaUI.Export.Views;

public partial class ViewerInclusionPicker : UserControl
{
    /// <summary>
    /// Layout and bindings come from the XAML, typed against ViewerInclusionPickerViewModel.
    /// </summary>
    public ViewerInclusionPicker()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the XAML at runtime; must run before any named control is used.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
