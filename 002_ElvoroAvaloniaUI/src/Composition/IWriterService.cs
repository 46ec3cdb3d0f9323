using Avalonia;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;
using Elvoro.AvaloniaUI.Writer;
using Elvoro.AvaloniaUI.Writer.Panels;
using Elvoro.AppDomain.Workspace;
using Elvoro.AppDomain.Workspace.Timelines;
using Elvoro.Core.Ids;

namespace Elvoro.AvaloniaUI.Composition;

/// <summary>
/// The open Writer windows — one per scene, tag or background note — and the floating
/// references beside them. Keeps a single live editor per entity and raises
/// <see cref="PaneActivated"/> / <see cref="PaneClosed"/> for the docked-pane shell.
/// </summary>
public interface IWriterService
{
    /// <summary>The attached Background Notes catalog, if any.</summary>
    IBackgroundNoteReferenceCatalog? BackgroundNotes { get; }

    /// <summary>The attached panel-reference catalog, if any.</summary>
    IEditorPanelReferenceCatalog? References { get; }

    /// <summary>Fires when a floating reference asks to open its note in the Library.</summary>
    event Action<Guid>? OpenBackgroundNoteInLibraryRequested;

    /// <summary>Raised when the pane for an entity becomes active (its writer opened or reactivated).</summary>
    event Action<Guid>? PaneActivated;

    /// <summary>Raised when an entity's writer closes, so its pane can be removed.</summary>
    event Action<Guid>? PaneClosed;

    /// <summary>Asks the shell to open a background note in the Library, if the note still resolves.</summary>
    void RequestOpenBackgroundNoteInLibrary(Guid noteId);

    /// <summary>
    /// Opens the writer for the pane's scene, or surfaces and returns the one already open.
    /// </summary>
    Window OpenWriter(
        DraftPaneViewModel pane,
        Visual launchSource,
        bool fullscreen,
        PixelPoint? position = null,
        double width = 0,
        double height = 0);

    /// <summary>Surfaces an already-open writer for <paramref name="entityId"/>.</summary>
    bool TryActivateExisting(Guid entityId);

    /// <summary>Closes an already-open writer for <paramref name="entityId"/>.</summary>
    bool TryCloseExisting(Guid entityId);

    /// <summary>True when a window already holds the live editor for <paramref name="entityId"/>.</summary>
    bool IsOpenElsewhere(Guid entityId);

    /// <summary>Points future opens at another workspace and its timeline manager.</summary>
    void SwitchWorkspace(WorkspaceManager workspace, TimelineManager timelineManager);

    /// <summary>Claims the live editor for <paramref name="entityId"/>; false when another window holds it.</summary>
    bool TryClaimLiveEditor(Guid entityId, Window window);

    /// <summary>Releases a claim made by <paramref name="window"/>.</summary>
    void ReleaseLiveEditor(Guid entityId, Window window);

    /// <summary>Re-keys a writer window that switched to another scene.</summary>
    void NotifySceneChanged(WriterWindow window, SceneId previousSceneId, SceneId newSceneId);

    /// <summary>Re-keys a writer window that switched to another background note.</summary>
    void NotifyBackgroundNoteChanged(WriterWindow window, Guid previousNoteId, Guid newNoteId);

    /// <summary>Closes every open writer and floating reference.</summary>
    void CloseAll();
}
