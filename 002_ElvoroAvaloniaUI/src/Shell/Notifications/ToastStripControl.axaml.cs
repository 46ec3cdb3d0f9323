/*
 * Forwards pointer and button events from toast visuals to the IStatusNotificationService held in
 * DataContext, identifying each toast by its Id. Hovering pauses that toast's auto-dismiss,
 * leaving resumes it, and either button dismisses it. If DataContext is not the service, the calls
 * are skipped.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Composition;

namespace Elvoro.AvaloniaUI.Shell.Notifications;

public partial class ToastStripControl : UserControl
{
    public ToastStripControl()
    {
        InitializeComponent();
    }

    private IStatusNotificationService? Service => DataContext as IStatusNotificationService;

    /// <summary>
    /// Works in a pair with OnToastPointerExited, so pause and resume are applied to the same toast
    /// Id.
    /// </summary>
    private void OnToastPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border border && border.DataContext is StatusToast toast)
        {
            Service?.PauseAutoDismiss(toast.Id);
        }
    }

    private void OnToastPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border border && border.DataContext is StatusToast toast)
        {
            Service?.ResumeAutoDismiss(toast.Id);
        }
    }

    private void OnToastActionClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: StatusToast toast })
        {
            // The toast's action runs before dismissal. A toast with no action is still dismissed.
            toast.Action?.Invoke();
            Service?.Dismiss(toast.Id);
        }
    }

    private void OnToastDismissClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: StatusToast toast })
        {
            Service?.Dismiss(toast.Id);
        }
    }
}
