/*
 * Catalogs background notes: it lists choices, opens a note by id for reading or as an editor view
 * model, and records a note as recent.
 */
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;

namespace Elvoro.AvaloniaUI.Writer;

public interface IBackgroundNoteReferenceCatalog
{
    IReadOnlyList<BackgroundNoteReferenceChoice> Choices();

    BackgroundNoteReferencePresentation Open(Guid noteId);

    Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background.BackgroundNoteEditorViewModel OpenForEditing(Guid noteId);

    void RecordRecent(Guid noteId);
}
