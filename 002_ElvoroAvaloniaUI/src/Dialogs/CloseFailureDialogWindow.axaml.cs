/*
 * A modal window that maps each of its four buttons, plus Escape, to one CloseFailureDecision
 * result. Every path goes through Commit, which closes the window only once, so a click racing a
 * posted cancel cannot close it twice.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Elvoro.AvaloniaUI.Dialogs;

/// <summary>
/// Code-behind for the tri-action close-failure decision dialog.
/// </summary>
internal partial class CloseFailureDialogWindow : Window
{
    /// <summary>
    /// Set by the first Commit; any later decision is ignored.
    /// </summary>
    private bool _isClosed;

    public CloseFailureDialogWindow()
    {
        InitializeComponent();

        // Require throws if the markup lacks a named button, so a renamed control fails at
        // construction instead of leaving a dead button.
        Require<Button>("RetryButton").Click += (_, _) => Commit(CloseFailureDecision.Retry);
        Require<Button>("SaveAsButton").Click += (_, _) => Commit(CloseFailureDecision.SaveAs);
        Require<Button>("QuitWithoutSavingButton").Click +=
            (_, _) => Commit(CloseFailureDecision.QuitWithoutSaving);
        Require<Button>("CancelButton").Click += (_, _) => Cancel();
    }

    /// <summary>
    /// Aborts the close attempt and closes the dialog exactly once.
    /// </summary>
    internal void Cancel() => Commit(CloseFailureDecision.Cancel);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        if (e.Key != Key.Escape)
        {
            return;
        }

        Cancel();
        // Marking the key handled stops Escape from bubbling further once the dialog is closing.
        e.Handled = true;
    }

    private void Commit(CloseFailureDecision decision)
    {
        if (_isClosed)
        {
            return;
        }

        _isClosed = true;
        Close(decision);
    }

    private T Require<T>(string name)
        where T : Control
    {
        T? control = this.FindControl<T>(name);
        if (control is null)
        {
            throw new InvalidOperationException(
                name + " was not found in " + nameof(CloseFailureDialogWindow) + '.');
        }

        return control;
    }
}
