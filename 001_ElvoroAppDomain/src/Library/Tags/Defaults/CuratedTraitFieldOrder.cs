/*
 * Maps each default tag type to a fixed, curated order of trait keys, so the fields of a
 * character, location, magic system, organization, item or thread come out in a set sequence. For
 * matches the given type by Id against DefaultTagTypes and returns one of six shared static lists,
 * or an empty array for any other type. WithExtras builds on For, adding the type's extra
 * whitelisted traits from DefaultTagTypes.AllDefinitions after the curated keys.
 */
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Tags.TagItems;

namespace Elvoro.AppDomain.Library.Tags.Defaults;

public static class CuratedTraitFieldOrder
{
    /// <summary>
    /// For hands out these same static instances on every call, not copies.
    /// </summary>
    public static readonly IReadOnlyList<TraitKey> Character =
        [
            DefaultTraitKeys.Description,
            DefaultTraitKeys.Personality,
            DefaultTraitKeys.Relationships,
            DefaultTraitKeys.Motivation,
            DefaultTraitKeys.CharacterArc,
            DefaultTraitKeys.Flaws,
            DefaultTraitKeys.Secrets
        ];

    public static readonly IReadOnlyList<TraitKey> Location =
        [
            DefaultTraitKeys.Description,
            DefaultTraitKeys.History,
            DefaultTraitKeys.Culture,
            DefaultTraitKeys.Atmosphere
        ];

    public static readonly IReadOnlyList<TraitKey> Magic =
        [
            DefaultTraitKeys.PowerSource,
            DefaultTraitKeys.Limitations,
            DefaultTraitKeys.RoleInStory
        ];

    public static readonly IReadOnlyList<TraitKey> Organization =
        [
            DefaultTraitKeys.Leadership,
            DefaultTraitKeys.Membership,
            DefaultTraitKeys.RoleInStory,
            DefaultTraitKeys.Relationships
        ];

    public static readonly IReadOnlyList<TraitKey> Item =
        [
            DefaultTraitKeys.Description,
            DefaultTraitKeys.Condition,
            DefaultTraitKeys.RoleInStory,
            DefaultTraitKeys.History
        ];

    public static readonly IReadOnlyList<TraitKey> Thread =
        [
            DefaultTraitKeys.RoleInStory,
            DefaultTraitKeys.Motivation,
            DefaultTraitKeys.Secrets
        ];

    public static IReadOnlyList<TraitKey> For(TagType type)
    {
        ArgumentNullException.ThrowIfNull(type);

        // The match is by Id, not by reference, so a separate TagType object carrying a default
        // type's Id still gets that type's list.
        if (type.Id == DefaultTagTypes.Character.Id)
        {
            return Character;
        }

        if (type.Id == DefaultTagTypes.Location.Id)
        {
            return Location;
        }

        if (type.Id == DefaultTagTypes.Magic.Id)
        {
            return Magic;
        }

        if (type.Id == DefaultTagTypes.Organization.Id)
        {
            return Organization;
        }

        if (type.Id == DefaultTagTypes.Item.Id)
        {
            return Item;
        }

        if (type.Id == DefaultTagTypes.Thread.Id)
        {
            return Thread;
        }

        // Custom or unknown types get an empty list rather than null, so callers can enumerate the
        // result without a check.
        return Array.Empty<TraitKey>();
    }

    public static IReadOnlyList<TraitKey> WithExtras(TagType type)
    {
        // Falls back to an empty array when no definition has this Id or when the matching
        // definition's ExtraWhitelistedTraits is null.
        IReadOnlyList<TraitKey> extras =
            DefaultTagTypes.AllDefinitions
                           .FirstOrDefault(definition => definition.Type.Id == type.Id)
                          ?.ExtraWhitelistedTraits
            ?? Array.Empty<TraitKey>();

        // Curated keys come first and extras after, with no de-duplication: a key in both lists
        // appears twice. A new list is built on every call.
        return For(type).Concat(extras).ToList();
    }
}
