using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Analytics;

namespace Elvoro.AppDomain.Library.Tags.Defaults;

/// <summary>
/// The built-in tag types. They are shared templates: projects register shallow clones with the same
/// ids (see <see cref="InstantiateDefaultTags"/>), and code recognises a built-in type by its id.
/// </summary>
public static class DefaultTagTypes
{
    /// <summary>
    /// The ids come from the analytics seed set, so analytics and the library agree on which types
    /// are built in.
    /// </summary>
    public static readonly TagType Item = Define(AnalyticsSeededDefinitionIds.ItemTagType, "Item", "#8C7A3F", "package", CuratedTraitFieldOrder.Item);
    public static readonly TagType Character = Define(AnalyticsSeededDefinitionIds.CharacterTagType, "Character", "#8A5A44", "user", CuratedTraitFieldOrder.Character);
    public static readonly TagType Location = Define(AnalyticsSeededDefinitionIds.LocationTagType, "Location", "#5E7A5A", "map-pin", CuratedTraitFieldOrder.Location);
    public static readonly TagType Magic = Define(AnalyticsSeededDefinitionIds.MagicTagType, "Magic", "#6B5B8E", "magic-wand", CuratedTraitFieldOrder.Magic);
    public static readonly TagType Organization = Define(AnalyticsSeededDefinitionIds.OrganizationTagType, "Organization", "#7A6A4F", "users-three", CuratedTraitFieldOrder.Organization);
    public static readonly TagType Thread = Define(AnalyticsSeededDefinitionIds.ThreadTagType, "Thread", "#5B6F86", "spiral", CuratedTraitFieldOrder.Thread);

    /// <summary>
    /// Each definition whitelists its curated keys plus its extras; a key whitelisted for some types
    /// is refused for every other type.
    /// </summary>
    public static readonly IReadOnlyList<DefaultTagTypeDefinition> AllDefinitions =
    [
        Definition(Item, CuratedTraitFieldOrder.Item,
            DefaultTraitKeys.MagicalProperties, DefaultTraitKeys.Resources),
        Definition(Character, CuratedTraitFieldOrder.Character,
            DefaultTraitKeys.Fears, DefaultTraitKeys.Health, DefaultTraitKeys.Mannerisms,
            DefaultTraitKeys.Spouse, DefaultTraitKeys.Sibling, DefaultTraitKeys.Parent,
            DefaultTraitKeys.Friend, DefaultTraitKeys.Rival, DefaultTraitKeys.LoveInterest,
            DefaultTraitKeys.Occupation, DefaultTraitKeys.Reputation, DefaultTraitKeys.RoleInStory),
        Definition(Location, CuratedTraitFieldOrder.Location,
            DefaultTraitKeys.PartOf, DefaultTraitKeys.Secrets, DefaultTraitKeys.RoleInStory),
        Definition(Magic, CuratedTraitFieldOrder.Magic,
            DefaultTraitKeys.MagicalProperties, DefaultTraitKeys.History, DefaultTraitKeys.Secrets),
        Definition(Organization, CuratedTraitFieldOrder.Organization,
            DefaultTraitKeys.Resources, DefaultTraitKeys.History, DefaultTraitKeys.Secrets, DefaultTraitKeys.Reputation),
        Definition(Thread, CuratedTraitFieldOrder.Thread)
    ];

    /// <summary>Every built-in type, in registration order.</summary>
    public static readonly IReadOnlyList<TagType> All = AllDefinitions.Select(definition => definition.Type).ToList();

    /// <summary>
    /// The glyph to show for a type: its own glyph when set, else the built-in glyph of the default
    /// type with the same id, else null.
    /// </summary>
    public static string? IconGlyphFor(TagType type)
    {
        ArgumentNullException.ThrowIfNull(type);
        if (!string.IsNullOrWhiteSpace(type.IconGlyph))
            return type.IconGlyph;

        return All.FirstOrDefault(template => template.Id == type.Id)?.IconGlyph;
    }

    /// <summary>
    /// The default folder holds one empty trait per curated key, in the curated order.
    /// </summary>
    private static TagType Define(Guid id, string name, string colorHex, string iconGlyph, IReadOnlyList<TraitKey> curatedKeys)
    {
        var builder = new TagFolderBuilder("TagType_Root");
        foreach (TraitKey key in curatedKeys)
            builder.Trait(key);

        return new TagType(new TagTypeId(id), name, builder.Build(), colorHex, iconGlyph);
    }

    private static DefaultTagTypeDefinition Definition(TagType type, IReadOnlyList<TraitKey> curatedKeys, params TraitKey[] extras)
        => new(type, curatedKeys.Concat(extras).Distinct().ToList(), extras);
}
