/*
 * Wraps one background note as a leaf node labelled with the note's Title, always draggable and
 * without a colour swatch.
 */
using Elvoro.AppDomain.Library.Background;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;

public sealed class BackgroundNoteNodeViewModel : LibraryNodeViewModel
{
    /// <summary>
    /// The folder and recycled note nodes pass this same hex as a literal.
    /// </summary>
    internal const string NeutralColorHex = "#8a6d4f";

    public BackgroundNoteNodeViewModel(BackgroundNote note)
        : base(note.Id.Value, note.Title, NeutralColorHex)
    {
        Note = note;
    }

    public BackgroundNote Note { get; }
    public override bool IsDragSource => true;
    public override bool HasColorSwatch => false;
}
