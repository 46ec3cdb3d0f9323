using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AvaloniaUI.Shared.Picker;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Choices;

/// <summary>
/// A tag (or action) row in the "From A... from B" Arc line. <see cref="Id"/> is
/// the tag's id — or <see cref="TagId.Empty"/> for the synthetic
/// <em>Action</em> entity (a.k.a. <em>Set Up</em>/<em>Pays Off</em>, filling
/// the <see cref="Elvoro.AppDomain.Library.VocabularyTags.Action"/> slot) — and
/// <see cref="TypeName"/> is the tag-type name that becomes the join's
/// "from X" wording (e.g. "from Character", "from Unknown", "from Action").
/// <see cref="Tag"/> carries the full tag so the column can show its portrait
/// when it has one. <see cref="ColorHex"/> is only used as a fallback tint when
/// no tag is carried — the synthetic action row (entity ids persist, not tags,
/// so a structural entity has no tag); tag rows color from the tag itself. Picker
/// view-models get the underlying domain tag and derive that visual color when
/// needed.
/// </summary>
/// <param name="Id">The tag id.</param>
/// <param name="Name">The tag's display name.</param>
/// <param name="TypeName">The tag-type name.</param>
/// <param name="Tag">The original tag, carried for its portrait and color when present.</param>
public sealed record ArcEntityChoice(TagId Id, string Name, string TypeName, BaseTag? Tag = null, string? ColorHex = null) : IPickerEntity
{
    public string Display => Name;

    /// <summary>
    /// Group icon and its weight come from the tag's type; a tag-less row shows no group icon and
    /// keeps the fill weight.
    /// </summary>
    string? IPickerEntity.GroupIcon => Tag is not null ? TagIconLadder.Glyph(Tag.Type) : null;

    PhosphorWeight IPickerEntity.GroupIconWeight =>
        Tag is not null ? TagIconLadder.Weight(Tag.Type) : PhosphorWeight.Fill;

    /// <summary>
    /// Null when no tag is carried, so the synthetic action row has no group tint.
    /// </summary>
    string? IPickerEntity.GroupIconColorHex => Tag?.Type.Color.BodyColor;

    /// <summary>
    /// A tag's own icon wins over its type's icon; both are null for the synthetic row.
    /// </summary>
    ImageAsset? IPickerEntity.IconAsset => Tag?.Icon ?? Tag?.Type.IconAsset;

    /// <summary>
    /// Without a tag, the generic "tag" glyph appears only when a fallback color exists, so a row
    /// with neither shows no glyph.
    /// </summary>
    string? IPickerEntity.IconGlyph => Tag is null ? ColorHex is null ? null : "tag" : TagIconLadder.Glyph(Tag);

    PhosphorWeight IPickerEntity.IconWeight =>
        Tag is null ? PhosphorWeight.Fill : TagIconLadder.Weight(Tag);

    /// <summary>
    /// Tag rows are tinted only when the tag has an authored glyph; otherwise null leaves the
    /// default color. ColorHex applies only to tag-less rows.
    /// </summary>
    string? IPickerEntity.IconColorHex => Tag is null
        ? ColorHex
        : TagIconLadder.HasAuthoredGlyph(Tag)
            ? TagIconLadder.ColorHex(Tag)
            : null;
}
