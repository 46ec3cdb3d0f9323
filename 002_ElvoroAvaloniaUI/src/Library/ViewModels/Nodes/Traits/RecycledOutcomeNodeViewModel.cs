/*
 * Shows a deleted outcome as a read-only, draggable row that keeps an optional placement receipt.
 * Because it has no folder icon source, its glyph falls back to "check-circle".
 */
using Elvoro.AppDomain.Outcomes;
using Elvoro.AppDomain.Project;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Traits;

/// <summary>
/// A recycled outcome row, displayed read-only.
/// </summary>
public sealed class RecycledOutcomeNodeViewModel : RecycledNodeViewModel
{
    public RecycledOutcomeNodeViewModel(Outcome key, RecycledPlacementReceipt? receipt = null) : base(key.Id.Value, key.Name, key.ColorHex)
    {
        Key = key;
        Receipt = receipt;
    }

    public Outcome Key { get; }

    public RecycledPlacementReceipt? Receipt { get; }
}
