using Elvoro.AvaloniaUI.Shell;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Shared.ViewModels;

/// <summary>
/// Consumer ViewModel base for undoable surfaces; exposes undo/redo
/// availability from the underlying command manager.
/// </summary>
public abstract class UndoableViewModelBase : ViewModelBase
{
    public abstract CommandManager CommandManager { get; }

    public bool CanUndo => CommandManager.CanUndo;

    public bool CanRedo => CommandManager.CanRedo;

    /// <summary>Call AFTER a manager mutation.</summary>
    public void NotifyHistoryChanged()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnHistoryChanged();
    }

    protected virtual void OnHistoryChanged() { }
}
