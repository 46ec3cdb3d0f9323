using System.Collections.ObjectModel;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// Transient status notifications shown in the shared toast block above the
/// status bar, plus the collection they project into. Presentation only: a
/// toast is never data, never undo state, and exists purely to surface command
/// outcomes and warnings that would otherwise vanish into the status bar.
/// </summary>
public interface IStatusNotificationService
{
    /// <summary>
    /// Active toasts, oldest first. Read-only so every visual surface binds to
    /// the same collection by reference instead of maintaining a parallel copy.
    /// </summary>
    ReadOnlyObservableCollection<StatusToast> Toasts { get; }

    /// <summary>
    /// Shows a plain information toast that auto-dismisses after a short delay.
    /// </summary>
    void Notify(string message);

    /// <summary>
    /// Shows an information toast carrying one inline action. The action runs
    /// on the action button and the toast is dismissed first, so the action is
    /// free to open a dialog or navigate without the prompt lingering.
    /// </summary>
    void Notify(string message, string actionLabel, Action action);

    /// <summary>
    /// Shows a warning toast that remains until dismissed explicitly, so a
    /// problem worth reading is never lost to the auto-dismiss timer.
    /// </summary>
    void Warn(string message);

    /// <summary>
    /// Removes the toast with this id. Unknown ids are ignored, as the toast
    /// may already have been dismissed by its own timer.
    /// </summary>
    void Dismiss(Guid toastId);

    /// <summary>Removes every active toast.</summary>
    void DismissAll();

    /// <summary>
    /// Freezes the toast's auto-dismiss countdown while the pointer rests on
    /// it, so the inline action cannot vanish mid-click and the message can be
    /// read without racing a timer. Warnings are already indefinite; this only
    /// affects auto-dismissing information toasts.
    /// </summary>
    void PauseAutoDismiss(Guid toastId);

    /// <summary>
    /// Restarts the toast's auto-dismiss countdown after the pointer leaves,
    /// granting the lost time back in full rather than resuming the remainder.
    /// </summary>
    void ResumeAutoDismiss(Guid toastId);
}
