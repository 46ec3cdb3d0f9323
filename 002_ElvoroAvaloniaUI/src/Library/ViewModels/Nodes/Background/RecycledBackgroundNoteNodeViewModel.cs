/*
 * Recycle-view node for a single background note. Unlike the other recycled nodes here, its
 * receipt is optional and stays null when the caller passes none.
 */
using Elvoro.AppDomain.Library.Background;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Background;

public sealed class RecycledBackgroundNoteNodeViewModel : RecycledNodeViewModel
{
    public RecycledBackgroundNoteNodeViewModel(BackgroundNote note, RecycledPlacementReceipt? receipt = null)
        : base(note.Id.Value, note.Title, "#8a6d4f")
    {
        Note = note;
        Receipt = receipt;
    }

    public BackgroundNote Note { get; }
    public RecycledPlacementReceipt? Receipt { get; }
    public override bool HasColorSwatch => false;
}
