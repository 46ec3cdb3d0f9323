/*
 * Code-behind for the quick-open overlay that passes search-box keys and result double taps to the
 * main window's view model, which owns the selection and activation. Up and Down move the
 * selection by one, while Enter or a double tap activates it. Input is ignored unless the
 * DataContext is a MainWindowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Elvoro.AvaloniaUI.Shell.QuickOpen
{
    public partial class QuickOpenOverlay : UserControl
    {
        public QuickOpenOverlay()
        {
            InitializeComponent();
        }

        public void FocusSearchBox()
        {
            SearchBox.Focus();
            // Selecting the old query lets new typing replace it at once.
            SearchBox.SelectAll();
        }

        private void OnSearchBoxKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not MainWindowViewModel vm)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Up:
                    // The step is a signed offset, so -1 moves up and 1 moves down.
                    vm.MoveQuickOpenSelection(-1);
                    e.Handled = true;
                    break;

                case Key.Down:
                    vm.MoveQuickOpenSelection(1);
                    e.Handled = true;
                    break;

                case Key.Enter:
                    vm.ActivateQuickOpenSelection();
                    e.Handled = true;
                    break;
            }
        }

        private void OnResultDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            if (DataContext is MainWindowViewModel vm)
            {
                // This activates the view model's current selection and does not read the tapped
                // item from sender.
                vm.ActivateQuickOpenSelection();
            }
        }
    }
}
