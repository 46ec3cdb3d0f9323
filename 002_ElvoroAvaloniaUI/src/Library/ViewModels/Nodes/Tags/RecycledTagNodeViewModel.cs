/*
 * Recycle-bin leaf for a deleted tag, shown with the tag's name and body color. TagIconLadder
 * supplies the glyph, its weight and whether the glyph is authored, all from the tag itself.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class RecycledTagNodeViewModel : RecycledNodeViewModel
{
    /// <summary>
    /// Receipt is optional here, unlike on the folder and type nodes, so a node may exist without a
    /// placement receipt.
    /// </summary>
    public RecycledTagNodeViewModel(BaseTag tag, RecycledPlacementReceipt? receipt = null)
        : base(tag.Id.Value, tag.Name, tag.Color.BodyColor)
    {
        Tag = tag;
        Receipt = receipt;
    }

    public BaseTag Tag { get; }
    public RecycledPlacementReceipt? Receipt { get; }

    public override bool HasAuthoredIcon => TagIconLadder.HasAuthoredGlyph(Tag);
    public override string? Icon => TagIconLadder.Glyph(Tag);
    public override Rendering.Media.Phosphor.PhosphorWeight IconWeight => TagIconLadder.Weight(Tag);
}
