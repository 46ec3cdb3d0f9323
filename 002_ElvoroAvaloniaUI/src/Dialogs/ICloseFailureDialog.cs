/*
 * A close-failure prompt shown over a top-level owner, answering asynchronously with one of four
 * decisions: cancel, retry, save as, or quit without saving.
 */
using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

public enum CloseFailureDecision { Cancel, Retry, SaveAs, QuitWithoutSaving }

public interface ICloseFailureDialog
{
    Task<CloseFailureDecision> ShowAsync(TopLevel owner, CancellationToken cancellationToken = default);
}
