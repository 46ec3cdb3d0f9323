using Avalonia.Controls;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Background;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
/// The rest of the world an editor panel is offered, handed over ready-made.
/// </summary>
/// <remarks>
/// What travels here is the environment a panel's content is built against rather than
/// the editor's state: the reference catalog, arrangement facts, settings, services and
/// the arrangement's own view models and board factory.
/// </remarks>
public sealed record EditorPanelContext(EditorPanelSlots Slots, EditorSubjectKind Subject)
{
    /// <summary>
    /// The slots the panel is offered.
    /// </summary>
    public EditorPanelSlots Slots { get; init; } = Slots;

    /// <summary>
    /// What the panel is an editor of.
    /// </summary>
    public EditorSubjectKind Subject { get; init; } = Subject;

    /// <summary>
    /// The project's reference catalog, held by reference.
    /// </summary>
    public IEditorPanelReferenceCatalog? References { get; init; }

    /// <summary>
    /// What the host arrangement makes possible, so a panel offers the arrangement to
    /// change only when the arrangement can hold it.
    /// </summary>
    public EditorPanelAvailability? Availability { get; init; }

    /// <summary>
    /// The user's settings service. Carried ready-made rather than asked for, the way
    /// <see cref="Composition.IWriterService"/> is.
    /// </summary>
    public ISettingsService? Settings { get; init; }

    /// <summary>
    /// Whether the panel shares the writer's arrangement. True unless set otherwise.
    /// </summary>
    public bool SharesWriterArrangement { get; init; } = true;

    /// <summary>
    /// The app-wide Writer engine service. Carried into panels from the arrangement so
    /// the composition root does not have to be reached for from inside the library
    /// panes.
    /// </summary>
    public IWriterService? WriterService { get; init; }

    /// <summary>
    /// Window factory passed through for panes or arrangements that need to open modal
    /// subviews without resolving services from the active library window.
    /// </summary>
    public IWindowFactory? WindowFactory { get; init; }

    /// <summary>
    /// The arrangement's own draft pane.
    /// </summary>
    public DraftPaneViewModel? Pane { get; init; }

    /// <summary>
    /// The arrangement's own note editor, for the background slot.
    /// </summary>
    public BackgroundNoteEditorViewModel? NoteEditor { get; init; }

    /// <summary>
    /// The arrangement's own factory for its aspect boards.
    /// </summary>
    public Func<EditorPanelSide, EditorPanelKind, Control?>? AspectBoardFactory { get; init; }

    /// <summary>
    /// The shared state an aspect board is built against, held as <see cref="object"/>
    /// so this record takes no dependency on the concrete board types. Used together
    /// with <see cref="AspectBoardFactory"/>.
    /// </summary>
    public object? AspectBoardContext { get; init; }

    /// <summary>
    /// True when the panel is built inside a window of its own rather than in the
    /// editor.
    /// </summary>
    public bool Windowed { get; init; }
}
