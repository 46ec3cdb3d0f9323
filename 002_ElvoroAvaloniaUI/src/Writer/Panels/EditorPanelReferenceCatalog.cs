/*
 * Declares the editor panel kinds and a catalog that lists picker entities for a kind and opens
 * scenes, notes, tags or reference editors by id.
 */
using Elvoro.AvaloniaUI.Library.ViewModels.Editing;
using Elvoro.AvaloniaUI.SceneReading;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.TagReading;

namespace Elvoro.AvaloniaUI.Writer.Panels;

public enum EditorPanelKind
{
    Beats,
    Plan,
    Comments,
    Images,
    Scene,
    Note,
    Tag,
    Feedback,
    ReaderFeedback
}

public interface IEditorPanelReferenceCatalog
{
    IReadOnlyList<IIdentifiedPickerEntity> Choices(EditorPanelKind kind);

    ISceneReadPresentation OpenScene(Guid sceneId);

    BackgroundNoteReferencePresentation OpenNote(Guid noteId);

    ITagReadPresentation OpenTag(Guid tagId);

    /// <summary>
    /// The result is nullable, so callers must handle a kind and id pair that yields no editor.
    /// </summary>
    EditorHistoryViewModelBase? OpenReferenceEditor(EditorPanelKind kind, Guid entityId);
}
