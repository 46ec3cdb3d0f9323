/*
 * Presents one note attached to a scene as a named row with a remove action. The title comes from
 * a note resolver, which is either injected or falls back to the library's note lookup. It is read
 * once at construction and again on each SyncFromDomain call. Removal is handed to the supplied
 * scene-command executor, and the row itself changes nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.AppDomain.Library;
using Elvoro.Commands.AppDomain.Library.Background;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shell;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Rows;

/// <summary>
/// A row for one note Backgrounded into a Scene (its Background) — by name,
/// with a Remove.
/// </summary>
public partial class AttachedNoteRowVm : ViewModelBase, ISceneAttachedNoteReadPresentation
{
    private readonly BackgroundNoteId _noteId;
    private readonly Func<BackgroundNoteId, BackgroundNote?> _resolveNote;
    private readonly Func<SceneData?> _resolveScene;
    private readonly Action<Command> _executeSceneCommand;

    [ObservableProperty] private string _name;

    public AttachedNoteRowVm(BackgroundNoteId noteId, Func<SceneData?> resolveScene,
        LibraryManager library, Action<Command> executeSceneCommand,
        Func<BackgroundNoteId, BackgroundNote?>? resolveNote = null)
    {
        this._noteId = noteId;
        this._resolveScene = resolveScene;
        // An injected resolver replaces the library lookup, and the library is used only when none
        // is given.
        this._resolveNote = resolveNote ?? library.FindBackgroundNote;
        this._executeSceneCommand = executeSceneCommand;
        // The field is written directly, so no change notification fires during construction, and
        // a note the resolver cannot find shows "(unknown)".
        this._name = this._resolveNote(noteId)?.Title ?? "(unknown)";
    }

    public BackgroundNoteId NoteId => _noteId;
    /// <summary>
    /// The presentation interface sees the raw Guid inside the id.
    /// </summary>
    Guid ISceneAttachedNoteReadPresentation.NoteId => _noteId.Value;

    public void SyncFromDomain()
    {
        Name = _resolveNote(_noteId)?.Title ?? "(unknown)";
    }

    [RelayCommand]
    private void Remove() =>
        _executeSceneCommand(new RemoveSceneAttachedNoteCommand(_resolveScene, _noteId));
}
