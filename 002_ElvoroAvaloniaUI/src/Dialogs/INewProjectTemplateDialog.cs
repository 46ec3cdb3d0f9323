/*
 * Lets the user choose how to start a new project, answering asynchronously with a
 * NewProjectSelection.
 */
using System.Threading;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Dialogs;

internal interface INewProjectTemplateDialog
{
    Task<NewProjectSelection> ChooseAsync(TopLevel owner, CancellationToken cancellationToken = default);
}
