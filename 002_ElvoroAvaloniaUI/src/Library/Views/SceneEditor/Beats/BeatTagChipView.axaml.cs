/*
 * Handles a tag chip's click by closing the enclosing button's flyout and raising tag navigation
 * with the chip's id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Rows;

namespace Elvoro.AvaloniaUI.Library.Views.SceneEditor.Beats
{
    public partial class BeatTagChipView : UserControl
    {
        public BeatTagChipView()
        {
            InitializeComponent();
        }

        private void OnOpenTagClick(object? sender, RoutedEventArgs e)
        {
            // Does nothing unless the sender is a control bound to a BeatTagChipVm.
            if (sender is not Control c || c.DataContext is not BeatTagChipVm chip)
                return;
            e.Handled = true;
            // Hides the popup of the nearest logical Button ancestor, if there is one, before
            // navigating.
            c.FindLogicalAncestorOfType<Button>()?.Flyout?.Hide();
            EditorNavigation.RaiseTag(this, chip.Id.Value);
        }
    }
}
