/*
 * Three recovery prompts shown over a top-level owner; the first returns an answer, the other two
 * only notify.
 */
using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

internal interface IProjectRecoveryDialog
{
    /// <summary>
    /// The bool is the user's answer to restoring as a copy.
    /// </summary>
    Task<bool> ConfirmRestoreAsCopyAsync(TopLevel owner, CancellationToken cancellationToken = default);
    Task NoticeLeaseUnavailableAsync(TopLevel owner, CancellationToken cancellationToken = default);
    Task NoticeRestoredCopyNotOpenedAsync(TopLevel owner, CancellationToken cancellationToken = default);
}
