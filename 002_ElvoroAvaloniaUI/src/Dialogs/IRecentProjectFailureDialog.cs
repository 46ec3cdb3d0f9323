/*
 * Shows a caller-supplied title and body and asks whether to remove the recent project.
 */
using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

internal interface IRecentProjectFailureDialog
{
    Task<bool> ConfirmRemoveAsync(TopLevel owner, string title, string body,
        CancellationToken cancellationToken = default);
}
