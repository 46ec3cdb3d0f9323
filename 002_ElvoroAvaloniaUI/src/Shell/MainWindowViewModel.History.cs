using System.ComponentModel;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Library.ViewModels;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AppDomain.Project;
using Elvoro.Core.CommandCore;

namespace Elvoro.AvaloniaUI.Shell;

/// <summary>
/// Keeps the shell's Undo and Redo buttons current: any history the section commands read
/// (canvas, sections, the docked scene editor, the Library and its open editor) re-evaluates the
/// commands and their tooltips when it changes.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IAmbientRendererSource
{
    private void OnWorkspaceStackChanged(object? sender, PropertyChangedEventArgs e) => NotifyWorkspaceHistoryChanged();

    private void OnLibraryStackChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new open editor brings its own history into the Library's undo rule.
        if (e.PropertyName is null or nameof(LibraryViewModel.ActiveEditor))
            RewireLibraryEditorHistory(Library.ActiveEditor as EditorHistoryViewModelBase);
        NotifyLibraryHistoryChanged();
    }

    /// <summary>Follows the history of the Library's open editor, dropping the previous one.</summary>
    private void RewireLibraryEditorHistory(EditorHistoryViewModelBase? editor)
    {
        if (ReferenceEquals(_wiredLibraryEditor, editor))
            return;

        if (_wiredLibraryEditor is not null)
            _wiredLibraryEditor.PropertyChanged -= OnLibraryEditorStackChanged;
        _wiredLibraryEditor = editor;
        if (editor is not null)
            editor.PropertyChanged += OnLibraryEditorStackChanged;
    }

    private void OnLibraryEditorStackChanged(object? sender, PropertyChangedEventArgs e) => NotifyLibraryHistoryChanged();

    private void NotifyLibraryHistoryChanged()
    {
        _libraryUndoCmd?.NotifyCanExecuteChanged();
        _libraryRedoCmd?.NotifyCanExecuteChanged();
        NotifyActiveHistoryTooltips();
    }

    /// <summary>
    /// Re-evaluates every section's Undo and Redo (the canvas also takes part in the Library's),
    /// then the active buttons' state and tooltips.
    /// </summary>
    private void NotifyWorkspaceHistoryChanged()
    {
        _workspaceUndoCmd?.NotifyCanExecuteChanged();
        _workspaceRedoCmd?.NotifyCanExecuteChanged();
        _libraryUndoCmd?.NotifyCanExecuteChanged();
        _libraryRedoCmd?.NotifyCanExecuteChanged();
        _mapUndoCmd?.NotifyCanExecuteChanged();
        _mapRedoCmd?.NotifyCanExecuteChanged();
        _corkboardUndoCmd?.NotifyCanExecuteChanged();
        _corkboardRedoCmd?.NotifyCanExecuteChanged();
        _betaReadingUndoCmd?.NotifyCanExecuteChanged();
        _betaReadingRedoCmd?.NotifyCanExecuteChanged();
        NotifyActiveHistoryTooltips();
    }

    private void NotifyActiveHistoryTooltips()
    {
        OnPropertyChanged(nameof(HasActiveUndo));
        OnPropertyChanged(nameof(HasActiveRedo));
        OnPropertyChanged(nameof(ActiveUndoTooltip));
        OnPropertyChanged(nameof(ActiveRedoTooltip));
    }

    /// <summary>
    /// The mirror of <see cref="LibraryUndoLabel"/>: the same conditions as LibraryRedoCommand, so
    /// the tooltip names the step the button replays.
    /// </summary>
    private string? LibraryRedoLabel()
    {
        if (Library.ActiveEditor is EditorHistoryViewModelBase editor
            && CommandManager.IsEarlier(editor.History.NextRedoSequence, Library.CommandManager.NextRedoSequence)
            && CommandManager.IsEarlier(editor.History.NextRedoSequence, Canvas.CommandManager.NextRedoSequence))
        {
            return editor.History.NextRedoLabel;
        }

        return CommandManager.IsEarlier(Canvas.CommandManager.NextRedoSequence, Library.CommandManager.NextRedoSequence)
            ? Canvas.CommandManager.NextRedoLabel
            : Library.CommandManager.NextRedoLabel;
    }
}
