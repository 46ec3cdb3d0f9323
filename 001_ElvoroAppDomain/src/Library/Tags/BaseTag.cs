using Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances;
using Elvoro.AppDomain.GlobalSupport;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Workspace.Support.Properties;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Core.Structures.Trees;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;

namespace Elvoro.AppDomain.Library.Tags;

/// <summary>
/// Base library tag value. Its TraitFolder is first-class app data:
/// it owns runtime values and can be modified independently
/// from the original TagType source items.
/// </summary>
public abstract partial class BaseTag : Identity<BaseTag, TagId>, ICloneable<BaseTag>, IRecyclable, ITagExplore
{
    public abstract BaseTag CloneShallow();

    public IdentityTrack<ImageAsset> Images { get; }

    /// <summary>Reference-soft avatar; nullable for legacy JSON.</summary>
    public ImageAsset? Profile { get; set; }

    /// <summary>Phosphor glyph fallback when no user avatar is set; nullable for legacy JSON. Independent from tag-type icon fields.</summary>
    public string? ProfileGlyph { get; set; }

    /// <summary>Phosphor weight for <see cref="ProfileGlyph"/> (Bold/Duotone/etc.). Null when ProfileGlyph is unset.</summary>
    public string? ProfileWeight { get; set; }

    /// <summary>Hex color (#RRGGBB) for the avatar glyph fallback. Null when ProfileGlyph is unset.</summary>
    public string? ProfileColorHex { get; set; }

    /// <summary>
    /// Optional per-tag icon that overrides the TagType's icon in lists and pick-lists.
    /// Nullable so older serialized libraries (which lacked the field) round-trip with no extra migration step. TagType icons are intentionally untouched: schema authors decide whether tags of a type get individually customized icons.
    /// </summary>
    public ImageAsset? Icon { get; set; }

    /// <summary>Phosphor glyph fallback when no image asset is set; nullable for legacy JSON.</summary>
    public string? IconGlyph { get; set; }

    /// <summary>
    /// Phosphor weight for <see cref="IconGlyph"/> (Bold/Duotone/etc.). Null when IconGlyph is unset.
    /// </summary>
    public string? IconWeight { get; set; }

    /// <summary>
    /// Optional hex color (<c>#RRGGBB</c> or <c>#AARRGGBB</c>) for the per-tag icon. When non-null,
    /// renderers can tint a Phosphor glyph fallback to this color instead of the theme body color.
    /// </summary>
    public string? IconColorHex { get; set; }

    /// <summary>Sets the per-tag icon to a Phosphor glyph (with optional hex color). Clears IconGlyph if <paramref name="glyph"/> is null/empty.</summary>
    public void SetIconGlyph(string? glyph, string? weight, string? colorHex)
    {
        IconGlyph = Normalize(glyph);
        // Weight and color depend on the glyph: when the glyph normalizes to null they are cleared
        // even if given, so a weight never remains without a glyph.
        IconWeight = IconGlyph is null ? null : Normalize(weight);
        IconColorHex = IconGlyph is null ? null : Normalize(colorHex);
    }

    /// <summary>Clears the per-tag icon so the renderer falls back to the TagType's icon.</summary>
    public void ClearIconGlyph()
    {
        IconGlyph = null;
        IconWeight = null;
        IconColorHex = null;
    }

    /// <summary>Sets the optional avatar's Phosphor fallback. Clears ProfileGlyph if <paramref name="glyph"/> is null/empty.</summary>
    public void SetProfileGlyph(string? glyph, string? weight, string? colorHex)
    {
        // Same rule as the icon glyph: a blank glyph clears weight and color too.
        ProfileGlyph = Normalize(glyph);
        ProfileWeight = ProfileGlyph is null ? null : Normalize(weight);
        ProfileColorHex = ProfileGlyph is null ? null : Normalize(colorHex);
    }

    /// <summary>Trim-and-empty-to-null normalizer, consistent with the tag type icon path.</summary>
    private static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public TagType Type { get; }
    public TraitFolder TraitFolder { get; }
    public ItemColor Color { get; set; }

    /// <summary>Sets the author-facing color; the hex is used for both body and text.</summary>
    public void SetColor(string newColorHex)
    {
        if (string.IsNullOrWhiteSpace(newColorHex))
            throw new ArgumentException("Tag color hex cannot be empty.", nameof(newColorHex));

        // Body and text colors get the same hex; the value is checked only for blank, not for
        // format.
        Color = new ItemColor(newColorHex, newColorHex);
    }

    public int StoryStartValue { get; set; }
    public bool IsImportant { get; set; }
    public List<TagRelationshipSeed> RelationshipStarts { get; }

    /// <summary>
    /// A new tag gets a fresh id, an empty name and the type's body color, and uses the given
    /// folder as it is, so the caller must not share that folder with another tag.
    /// </summary>
    protected BaseTag(TagType type, TraitFolder items)
        : this(
            TagId.New(),
            string.Empty,
            type,
            null,
            null,
            items,
            type.Color.BodyColor,
            0,
            null)
    {
    }

    /// <summary>
    /// Deep-copies the type's default folder so later edits to this tag's traits never reach the
    /// TagType or its other tags.
    /// </summary>
    protected BaseTag(TagType type)
        : this(type, type.DeepCloneDefaultFolder())
    {
    }

    public string Name { get; set; } = default!;

    /// <summary>
    /// Yields lazily, in this order: name, type name, then each trait's name, placeholder and
    /// display text, then folder names. Any of these may be null or empty.
    /// </summary>
    public IEnumerable<string> SearchableText()
    {
        yield return Name;
        yield return Type.Name;

        foreach (var trait in TraitFolder.GetAllTraits())
        {
            yield return trait.Name;
            yield return trait.Key.PlaceholderText;
            yield return trait.DisplayText;
        }

        foreach (var folder in TraitFolder.GetAllFolders())
            yield return folder.Name;
    }

    public bool ContainsText(string query)
        => TextSearch.ContainsQuery(SearchableText(), query);
}

public sealed record TagRelationshipSeed(
    Guid TargetTagId,
    int StartScore);
