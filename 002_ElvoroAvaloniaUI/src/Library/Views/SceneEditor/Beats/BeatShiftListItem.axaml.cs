/*
 * Double-tapping this list row deselects it when its data is the enclosing ListBox's current
 * selection, so tapping again toggles selection off.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Beats;

public partial class BeatShiftListItem : UserControl
{
    public BeatShiftListItem()
    {
        InitializeComponent();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        var listBox = this.FindAncestorOfType<ListBox>();
        if (listBox == null) return;
        if (listBox.SelectedItem != DataContext) return;
        listBox.SelectedItem = null;
        // Marked handled only after deselecting, so other double taps still reach ancestor
        // handlers.
        e.Handled = true;
    }
}
