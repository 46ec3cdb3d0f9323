/*
 * Routes banner button clicks: each handler reads the ShellBanner bound to the clicked button,
 * then runs its primary or optional secondary action, or passes its Kind to the host's
 * MainWindowViewModel for dismissal.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Shell.Notifications;

public partial class BannerHostControl : UserControl
{
    public BannerHostControl()
    {
        InitializeComponent();
    }

    private MainWindowViewModel Owner => DataContext as MainWindowViewModel;

    private void OnPrimaryActionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ShellBanner banner })
        {
            banner.PrimaryAction();
        }
    }

    private void OnSecondaryActionClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ShellBanner banner })
        {
            banner.SecondaryAction?.Invoke();
        }
    }

    private void OnDismissClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: ShellBanner banner })
        {
            // Dismissal is skipped silently when this control's DataContext is not a
            // MainWindowViewModel.
            Owner?.DismissBanner(banner.Kind);
        }
    }
}
