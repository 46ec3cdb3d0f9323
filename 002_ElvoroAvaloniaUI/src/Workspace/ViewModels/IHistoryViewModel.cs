/*
 * Exposes undo and redo as relay commands that views can bind to.
 */
using CommunityToolkit.Mvvm.Input;

namespace Elvoro.AvaloniaUI.Workspace.ViewModels;

public interface IHistoryViewModel
{
    IRelayCommand UndoCommand { get; }

    IRelayCommand RedoCommand { get; }
}
