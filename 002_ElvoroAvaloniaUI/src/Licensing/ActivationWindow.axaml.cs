using Avalonia.Controls;
using Avalonia.Threading;

namespace Elvoro.AvaloniaUI.Licensing;

/// <summary>
/// Modal key entry for an installation that is already running: Settings' "Change license key".
/// The caller closes it with <c>true</c> from <see cref="ActivationViewModel.Activated"/>; Cancel
/// closes it with <c>false</c>.
/// </summary>
public sealed partial class ActivationWindow : Window
{
    /// <summary>For the XAML previewer and the name generator; the app uses the view-model overload.</summary>
    public ActivationWindow()
    {
        InitializeComponent();
        PartCancelButton.Click += (_, _) => Close(false);
    }

    public ActivationWindow(ActivationViewModel viewModel) : this()
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        Opened += (_, _) => Dispatcher.UIThread.Post(() => PartKeyBox.Focus());
    }
}
