/*
 * Asks the user to confirm an unsafe project close; the task yields the answer.
 */
using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

internal interface IUnsafeProjectCloseDialog
{
    Task<bool> ConfirmAsync(TopLevel owner, CancellationToken cancellationToken = default);
}
