using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.BaseClasses;


namespace Elvoro.AppDomain.Library.Tags;

public sealed class TagType : Identity<TagType, TagTypeId>, IRecyclable, IName
{
    /// <summary>
    /// Body color used when no caller picks one.
    /// </summary>
    public const string FallbackColorHex = "#808080";

    public TagType(
        TagTypeId id,
        string name,
        TraitFolder defaultItems,
        string colorHex = FallbackColorHex,
        string? iconGlyph = null,
        ImageAsset? iconAsset = null,
        string? iconWeight = null)
        : base(id)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("TagType name cannot be empty.", nameof(name));

        Name = name;
        // null/empty colorHex falls back to the default; body and text hexes stay synchronized.
        var resolvedColorHex = string.IsNullOrWhiteSpace(colorHex) ? FallbackColorHex : colorHex;
        Color = new ItemColor(resolvedColorHex, resolvedColorHex);
        DefaultFolder = defaultItems;
        IconGlyph = NormalizeGlyph(iconGlyph);
        IconAsset = iconAsset;
        // Weight is normalized on its own and not cleared when there is no glyph, which differs
        // from the per-tag setters in BaseTag.
        IconWeight = NormalizeGlyph(iconWeight);
    }

    public TagType(
        string name,
        TraitFolder defaultItems)
        : this(TagTypeId.New(), name, defaultItems, FallbackColorHex)
    {
    }

    public TagType(string name)
        : this(
            TagTypeId.New(),
            name,
            new TraitFolder("TagType_Root"))
    {
    }

    public TraitFolder DefaultFolder { get; private set; }
    public ItemColor Color { get; set; }
    public string Name { get; set; }

    /// <summary>Phosphor glyph fallback when no image asset is set; nullable for legacy JSON.</summary>
    public string? IconGlyph { get; set; }

    /// <summary>Optional user-uploaded icon; takes precedence over <see cref="IconGlyph"/> when set.</summary>
    public ImageAsset? IconAsset { get; set; }

    /// <summary>Phosphor weight for <see cref="IconGlyph"/> (Bold/Duotone/etc.). Null when IconGlyph unset.</summary>
    public string? IconWeight { get; set; }

    /// <summary>Sets the body color hex; the hex is used for both body and text.</summary>
    public void SetColor(string newColorHex)
    {
        if (string.IsNullOrWhiteSpace(newColorHex))
            throw new ArgumentException("TagType color hex cannot be empty.", nameof(newColorHex));

        Color = new ItemColor(newColorHex, newColorHex);
    }

    public void SetIconGlyph(string? glyph)
    {
        // A blank glyph clears only the glyph: an existing asset stays, and the weight is left as
        // it was.
        IconGlyph = NormalizeGlyph(glyph);
        // Setting a new glyph implicitly clears any prior asset so the renderer
        // doesn't have to disambiguate which one wins on the next paint.
        if (IconGlyph is not null)
            IconAsset = null;
    }

    /// <summary>Sets the image icon and implicitly clears the glyph so the renderer doesn't have to choose.</summary>
    public void SetIconAsset(ImageAsset? asset)
    {
        // Passing null clears the asset but keeps any glyph; a non-null asset removes the glyph,
        // so at most one of them is set.
        IconAsset = asset;
        if (asset is not null)
            IconGlyph = null;
    }

    /// <summary>Sets the Phosphor weight consumed alongside <see cref="IconGlyph"/>; pass null/empty to clear.</summary>
    public void SetIconWeight(string? weight)
    {
        IconWeight = NormalizeGlyph(weight);
    }

    public void ClearIcon()
    {
        IconGlyph = null;
        IconAsset = null;
        IconWeight = null;
    }

    private static string? NormalizeGlyph(string? glyph)
        => string.IsNullOrWhiteSpace(glyph) ? null : glyph.Trim();

    public void SetDefaultFolder(TraitFolder items)
    {
        // Stored by reference; tags created earlier keep their own deep copies and do not pick up
        // the new folder.
        DefaultFolder = items;
    }

    /// <summary>
    /// Keeps the same id and copies the folder with its ids kept, so the clone matches the source's
    /// identity and trait folders while its folder tree is separate.
    /// </summary>
    public TagType CloneShallow()
        => new(
            Id,
            Name,
            DefaultFolder.CloneDeepPreservingIds(),
            Color.BodyColor,
            IconGlyph,
            IconAsset,
            IconWeight);

    /// <summary>
    /// Clone for cross-library import: same <see cref="TagTypeId"/> as the source, but every
    /// <see cref="TraitKey"/> in <see cref="DefaultFolder"/> passes through <paramref name="mapTraitKey"/>
    /// so mismatched keys can be remapped without changing folder ids.
    /// </summary>
    public TagType CloneShallowWithMappedTraitKeys(Func<TraitKey, TraitKey> mapTraitKey)
        => new(
            Id,
            Name,
            DefaultFolder.CloneDeepPreservingIds(mapTraitKey),
            Color.BodyColor,
            IconGlyph,
            IconAsset,
            IconWeight);

    /// <summary>
    /// Unlike the clone methods, this uses CloneDeep, not the id-preserving copy, so each tag gets
    /// its own copy of the defaults.
    /// </summary>
    public TraitFolder DeepCloneDefaultFolder()
        => DefaultFolder.CloneDeep();
}
