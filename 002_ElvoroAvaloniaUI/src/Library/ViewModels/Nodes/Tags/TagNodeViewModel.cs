/*
 * Live tree leaf for a tag. It is draggable and is drawn with a colored icon instead of a swatch;
 * the glyph and its weight come from TagIconLadder.
 */
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Nodes.Tags;

public sealed class TagNodeViewModel : LibraryNodeViewModel
{
    public TagNodeViewModel(BaseTag tag)
        : base(tag.Id.Value, tag.Name, tag.Color.BodyColor)
    {
        Tag = tag;
    }
    public BaseTag Tag { get; }
    public override bool IsDragSource => true;
    public override bool HasColorSwatch => false;
    public override bool UseColorIcon => true;
    public override bool HasAuthoredIcon => TagIconLadder.HasAuthoredGlyph(Tag);
    public override string? Icon => TagIconLadder.Glyph(Tag);
    public override Rendering.Media.Phosphor.PhosphorWeight IconWeight => TagIconLadder.Weight(Tag);
    /// <summary>
    /// The tag's own icon asset wins. Without one, the type's IconAsset is used, and if both are
    /// null the id is null.
    /// </summary>
    internal override Guid? AuthoredIconAssetId => (Tag.Icon ?? Tag.Type.IconAsset)?.Id.Value;
}
