/*
 * Groups one node's undo history, a weak link to its live editor and its view state under a single
 * node id.
 */
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;

namespace Elvoro.AvaloniaUI.Library.ViewModels.ViewState;

internal sealed class LibraryNodeBundle
{
    public CommandManager? History { get; set; }
    public WeakReference<EditorHistoryViewModelBase>? LiveEditor { get; set; }

    public bool TryGetLiveEditor<TEditor>(out TEditor editor) where TEditor : EditorHistoryViewModelBase
    {
        // Succeeds only while the editor is still alive and is a TEditor; otherwise editor is left
        // as default.
        if (LiveEditor is not null && LiveEditor.TryGetTarget(out var target) &&
            target is TEditor typed)
        { editor = typed; return true; }
        editor = default!;
        return false;
    }
    public EditorViewState State { get; } = new();
}
