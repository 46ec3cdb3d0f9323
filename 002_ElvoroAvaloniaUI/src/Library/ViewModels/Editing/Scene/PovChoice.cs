/*
 * Adapts a tag into a picker entry whose icon comes from the tag. An image asset is used first,
 * from the tag or else its type. Glyph, weight and colour come from TagIconLadder.
 */
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Library.ViewModels.Editing.Scene;

public sealed record PovChoice(TagId Id, string Name, string TypeName, string ColorHex, BaseTag Tag)
    : IPickerEntity
{
    public string Display => Name;
    /// <summary>
    /// Prefers the tag's own icon and falls back to its type's asset; the result is null when Tag
    /// is null.
    /// </summary>
    public ImageAsset IconImage => Tag?.Icon ?? Tag?.Type.IconAsset;
    /// <summary>
    /// With no tag there is no glyph, and the weight stays Regular.
    /// </summary>
    public string IconGlyph => Tag is null ? null : TagIconLadder.Glyph(Tag);
    public PhosphorWeight IconWeight => Tag is null ? PhosphorWeight.Regular : TagIconLadder.Weight(Tag);

    ImageAsset IPickerEntity.IconAsset => IconImage;
    string IPickerEntity.IconGlyph => IconGlyph;
    PhosphorWeight IPickerEntity.IconWeight => IconWeight;
    /// <summary>
    /// A colour is given only when the tag has an authored glyph; otherwise null is returned.
    /// </summary>
    string IPickerEntity.IconColorHex =>
        Tag is not null && TagIconLadder.HasAuthoredGlyph(Tag) ? TagIconLadder.ColorHex(Tag) : null;
}
