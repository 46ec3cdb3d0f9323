/*
 * Keeps the registered tag types, tags and trait keys, plus a per-key whitelist of tag types, and
 * guards changes so that tags and default folders use only registered keys allowed for their type.
 * A key with no whitelist entry allows every type; once an entry exists, even an empty one, only
 * the types in it are allowed. Register methods validate before adding and unregister methods
 * refuse while something still depends on the item. Both clone methods rebuild through the
 * constructor, which re-runs the validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library.Tags.Defaults;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Support.Interfaces.BaseProperties;
using Elvoro.Core.Support.Exceptions;

namespace Elvoro.AppDomain.Library.Tags.TagManager;

public sealed class TagRegistry : ICloneable<TagRegistry>
{
    public TagRegistry(
        NamedIdentitySet<TagType> types,
        NamedIdentitySet<BaseTag> tags,
        NamedIdentitySet<TraitKey> traitKeys,
        Dictionary<TraitKey, HashSet<TagType>> allowedTypes)
    {
        AllowedTypes = allowedTypes;
        TraitKeys = traitKeys;
        Types = types;
        Tags = tags;

        foreach (BaseTag tag in Tags.Items)
            ThrowInvalidTag(tag);

        foreach (TagType tagType in Types.Items)
            ThrowInvalidTraitFolder(tagType.DefaultFolder, tagType);

        // Whitelist problems raise ArgumentException here, whereas the per-tag and per-type checks
        // above raise HighLevelValidateException.
        foreach ((TraitKey key, HashSet<TagType> allowed) in AllowedTypes)
        {
            if (!TraitKeys.Exists(key))
                throw new ArgumentException($"TraitKey '{key.Name}' is not registered in the registry but in allowed types.");

            foreach (TagType tagType in allowed)
                if (!Types.Exists(tagType))
                    throw new ArgumentException($"TagType '{tagType.Name}' is not registered but appears in AllowedTypes.");
        }
    }
    public TagRegistry()
        : this(
            new NamedIdentitySet<TagType>(),
            new NamedIdentitySet<BaseTag>(),
            new NamedIdentitySet<TraitKey>(),
            new Dictionary<TraitKey, HashSet<TagType>>())
    {
        // Keys and types are registered before compatibility; AddTypeToTraitWhitelist, for one,
        // throws for a key or type not yet registered.
        InstantiateDefaultTags.RegisterDefaultTraitKeys(this);
        InstantiateDefaultTags.RegisterDefaultTagTypes(this);
        InstantiateDefaultTags.RegisterDefaultTraitCompatibility(this);
    }

    public NamedIdentitySet<TagType> Types { get; }
    public NamedIdentitySet<BaseTag> Tags { get; }
    public NamedIdentitySet<TraitKey> TraitKeys { get; }

    public Dictionary<TraitKey, HashSet<TagType>> AllowedTypes { get; }
    /// <summary>
    /// Returns an empty sequence for a key with no entry, which here means unrestricted rather than
    /// forbidden; IsAllowed is the check that tells the two cases apart.
    /// </summary>
    public IEnumerable<TagType> GetAllowedTypes(TraitKey key) =>
        AllowedTypes.TryGetValue(key, out HashSet<TagType>? types) ? types : [];

    /// <summary>
    /// True when the key has no entry; for a key whose set is empty, false for every type.
    /// </summary>
    public bool IsAllowed(TraitKey key, TagType type) =>
        !AllowedTypes.TryGetValue(key, out HashSet<TagType>? types) || types.Contains(type);

    /// <summary>
    /// Checks run in order: type registered, name unique within the type, then each trait key
    /// registered and allowed, then the folder's own structure.
    /// </summary>
    public void ThrowInvalidTag(BaseTag tag)
    {
        if (!Types.Exists(tag.Type))
            throw new HighLevelValidateException("Tag type '" + tag.Type.Name + "' is not registered in the registry.");

        ThrowIfConflictingSameTypeName(tag, tag.Name);
        ThrowInvalidTraitFolder(tag.TraitFolder, tag.Type);
    }

    public void ThrowIfConflictingTagName(BaseTag tag)
        => ThrowIfConflictingSameTypeName(tag, tag.Name);

    public void ThrowIfConflictingTagName(BaseTag tag, string candidateName)
        => ThrowIfConflictingSameTypeName(tag, candidateName);

    private void ThrowIfConflictingSameTypeName(BaseTag tag, string candidateName)
    {
        if (HasConflictingSameTypeName(tag, candidateName))
            throw new HighLevelValidateException($"A tag named '{candidateName}' already exists for type '{tag.Type.Name}'.");
    }

    private bool HasConflictingSameTypeName(BaseTag tag, string candidateName)
    {
        // Names compare case-insensitively and only within one type, and the tag itself is
        // skipped; for example "Red" clashes with "red" of the same type but not with "Red" of
        // another type.
        return Tags.Items.Any(other =>
            other.Type.Equals(tag.Type) &&
            other.Name.Equals(candidateName, StringComparison.OrdinalIgnoreCase) &&
            !other.Equals(tag));
    }

    private void ThrowInvalidTraitFolder(TraitFolder folder, TagType type)
    {
        foreach (TraitKey key in folder.GetAllTraitKeys())
        {
            if (!TraitKeys.Exists(key))
                throw new HighLevelValidateException("Tag uses TraitKey '" + key.Name + "' which is not registered in the registry.");

            if (!IsAllowed(key, type))
                throw new HighLevelValidateException("Tag contains trait not valid for the given tag type");
        }

        folder.ThrowInvalidFolderStructure();
    }

    public void RegisterTag(BaseTag tag)
    {
        ThrowInvalidTag(tag);
        // Passes true, as CloneDeep does with allowDuplicateName for Tags, because tag names only
        // need be unique per type, which ThrowInvalidTag has already checked.
        Tags.Add(tag, true);
    }

    public void RestoreTag(BaseTag tag)
    {
        // Only the name check runs; type registration and trait folder validity are not rechecked.
        ThrowIfConflictingTagName(tag);
        Tags.Add(tag, true);
    }

    public void UnregisterTag(BaseTag tag)
    {
        Tags.Remove(tag);
    }

    public void RegisterTagType(TagType type)
    {
        ThrowInvalidTraitFolder(type.DefaultFolder, type);
        Types.Add(type, false);
    }

    public void RestoreTagType(TagType type)
    {
        // Unlike RegisterTagType, the default folder is not validated.
        Types.Add(type, false);
    }

    public void UnregisterTagType(TagType type)
    {
        if (Tags.Items.Any(t => t.Type.Equals(type)))
            throw new HighLevelValidateException("Cannot unregister tag type that is in use by a tag.");

        // Only explicit whitelist entries count, since GetAllowedTypes yields nothing for keys
        // without one.
        if (TraitKeys.Items.Any(t => GetAllowedTypes(t).Contains(type)))
            throw new HighLevelValidateException("Cannot unregister tag type that is in use in allowed trait keys.");

        Types.Remove(type);
    }

    public void RegisterTraitKey(TraitKey key)
    {
        TraitKeys.Add(key, false);
    }

    public void UnregisterTraitKey(TraitKey key)
    {
        if (Tags.Items.Any(t => t.TraitFolder.IsTraitKeyPresent(key)) ||
            Types.Items.Any(t => t.DefaultFolder.IsTraitKeyPresent(key)))
            throw new HighLevelValidateException("Cannot unregister trait key that is in use by a tag or tag type.");

        // Any entry blocks removal, even an empty set, because ContainsKey ignores the set's
        // contents.
        if (AllowedTypes.ContainsKey(key))
            throw new HighLevelValidateException("Cannot unregister trait key that is in use in allowed trait keys.");

        TraitKeys.Remove(key);
    }

    public void AddTypeToTraitWhitelist(TraitKey key, TagType type)
    {
        if (!TraitKeys.Exists(key))
            throw new HighLevelValidateException("TraitKey '" + key.Name + "' is not registered in the registry.");

        if (!Types.Exists(type))
            throw new HighLevelValidateException("TagType '" + type.Name + "' is not registered in the registry.");

        // Creating the first entry turns the key from allowing every type into allowing only this
        // one: a key that accepted A, B and C accepts only A after A is added.
        if (!AllowedTypes.TryGetValue(key, out HashSet<TagType>? types))
            types = AllowedTypes[key] = [];

        types.Add(type);
    }

    public void RemoveTypeFromTraitWhitelist(TraitKey key, TagType type)
    {
        if (!TraitKeys.Exists(key))
            throw new HighLevelValidateException("TraitKey '" + key.Name + "' is not registered in the registry.");

        if (!Types.Exists(type))
            throw new HighLevelValidateException("TagType '" + type.Name + "' is not registered in the registry.");

        // Refused while the type's default folder or any tag of that type still holds the key,
        // since that use would no longer pass validation.
        if (type.DefaultFolder.IsTraitKeyPresent(key) ||
            Tags.Items.Any(t => t.Type.Equals(type) && t.TraitFolder.IsTraitKeyPresent(key)))
            throw new HighLevelValidateException("Cannot remove tag type from whitelist while a tag or its default folder uses the trait key.");

        if (!AllowedTypes.TryGetValue(key, out HashSet<TagType>? types))
        {
            // equivalent to "all types allowed" – materialize it then remove
            types = [.. Types.Items];
            // With types A, B and C registered and no entry, the set becomes {A, B, C} and then
            // {A, C}; types registered later are absent from it and so are not allowed for this
            // key.
            AllowedTypes[key] = types;
        }

        types.Remove(type);
    }

    public BaseTag? FindTag(TagId id)
        => Tags.Items.FirstOrDefault(tag => tag.Id == id);

    public Trait? FindTrait(TraitId id)
    {
        // Tag folders are searched before tag type default folders; the first trait with a
        // matching Id is returned, or null if none has it.
        foreach (BaseTag tag in Tags.Items)
        {
            Trait? trait = tag.TraitFolder.GetAllTraits().FirstOrDefault(trait => trait.Id == id);
            if (trait is not null)
                return trait;
        }

        foreach (TagType type in Types.Items)
        {
            Trait? trait = type.DefaultFolder.GetAllTraits().FirstOrDefault(trait => trait.Id == id);
            if (trait is not null)
                return trait;
        }

        return null;
    }

    public TagRegistry CloneShallow()
    {
        // The whitelist sets are copied, so changing the clone's whitelist leaves this registry's
        // untouched.
        Dictionary<TraitKey, HashSet<TagType>> allowedTypes = AllowedTypes.ToDictionary(
            entry => entry.Key,
            entry => new HashSet<TagType>(entry.Value));

        return new TagRegistry(
            Types.CloneShallow(),
            Tags.CloneShallow(),
            TraitKeys.CloneShallow(),
            allowedTypes);
    }

    public TagRegistry CloneDeep()
    {
        // Each set holds per-item CloneShallow copies, while the whitelist copy keeps this
        // registry's own key and type objects; the constructor checks those with Exists against
        // the cloned sets.
        NamedIdentitySet<TagType> types = Types.Clone(type => type.CloneShallow(), allowDuplicateName: false);
        NamedIdentitySet<BaseTag> tags = Tags.Clone(tag => tag.CloneShallow(), allowDuplicateName: true);
        NamedIdentitySet<TraitKey> traitKeys = TraitKeys.Clone(key => key.CloneShallow(), allowDuplicateName: false);
        Dictionary<TraitKey, HashSet<TagType>> allowedTypes = AllowedTypes.ToDictionary(
            entry => entry.Key,
            entry => new HashSet<TagType>(entry.Value));

        return new TagRegistry(types, tags, traitKeys, allowedTypes);
    }

    public void RenameTag(BaseTag tag,  string newName)
    {
        // The conflict check runs before the rename and skips the tag itself, so only another tag
        // of the same type blocks the new name.
        ThrowIfConflictingSameTypeName(tag, newName);
        Tags.Rename(tag, newName, true);
    }

    public void RenameTagType(TagType type, string newName)
    {
        // Passes false, leaving name uniqueness among types to the set itself.
        Types.Rename(type, newName, false);
    }

    public void RenameTraitKey(TraitKey key, string newName)
    {
        TraitKeys.Rename(key, newName, false);
    }
}
