/*
 * Rebuilds the library tag registry from a saved manifest and the entities already loaded into an
 * object pool. It registers trait keys, then tag types, then tags, each in the order the manifest
 * lists them. Every live pooled entity of a kind must appear in the manifest exactly once, and
 * entities whose ids are in the excluded set are left out of the result. Once those are filled,
 * the manifest's trait-key whitelist is replayed onto the registry and checked against both the
 * pool and the finished type set. Any mismatch throws instead of returning the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AppDomain.Library;
using Elvoro.AppDomain.Library.Tags;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Library.Tags.TagManager;
using Elvoro.Core.Ids;
using Elvoro.Core.Support.BaseClasses;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.Persistence.Sqlite;

namespace Elvoro.Persistence.ProjectSerializer.Load;

internal static class LibraryLayerLoader
{
    internal static TagRegistry BuildTagRegistry(
        LibraryManagerDto libraryDto,
        ObjectPool pool,
        IReadOnlySet<Guid> excludedEntityIds)
    {
        ArgumentNullException.ThrowIfNull(libraryDto);
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(excludedEntityIds);

        // The four-set constructor starts empty; the parameterless one would first register the
        // built-in keys and types, which the saved rows then repeat.
        var registry = new TagRegistry(
            new NamedIdentitySet<TagType>(),
            new NamedIdentitySet<BaseTag>(),
            new NamedIdentitySet<TraitKey>(),
            new Dictionary<TraitKey, HashSet<TagType>>());
        // 1) Trait keys first.
        RegisterExactOrdered(libraryDto.TraitKeyIds, pool.GetAll<TraitKey>(), excludedEntityIds, static key => key.Id.Value, registry.RegisterTraitKey, "TraitKey");
        // Excluded trait keys are added straight into the set, bypassing RegisterTraitKey, and are
        // removed again once tags are registered, so they are present only while tags register.
        var excludedTraitKeys = pool.GetAll<TraitKey>().Where(key => excludedEntityIds.Contains(key.Id.Value)).ToArray();
        foreach (var traitKeyToHide in excludedTraitKeys)
        {
            registry.TraitKeys.Add(traitKeyToHide, true);
        }

        // 2) Tag types.
        RegisterExactOrdered(libraryDto.TagTypeIds, pool.GetAll<TagType>(), excludedEntityIds, static type => type.Id.Value, registry.RegisterTagType, "TagType");
        // Excluded tag types get the same temporary treatment as excluded trait keys above.
        var excludedTagTypes = pool.GetAll<TagType>().Where(type => excludedEntityIds.Contains(type.Id.Value)).ToArray();
        foreach (var tagTypeToHide in excludedTagTypes)
        {
            registry.Types.Add(tagTypeToHide, true);
        }

        // 3) Tags.
        RegisterExactOrdered(libraryDto.TagIds, pool.GetAll<BaseTag>(), excludedEntityIds, static tag => tag.Id.Value, registry.RegisterTag, "BaseTag");
        // Undo the temporary additions; excluded types and keys are absent from the returned
        // registry, which is why the whitelist check in step 4 rejects an excluded type.
        foreach (var tagTypeToHide in excludedTagTypes)
        {
            registry.Types.Remove(tagTypeToHide);
        }

        foreach (var traitKeyToHide in excludedTraitKeys)
        {
            registry.TraitKeys.Remove(traitKeyToHide);
        }

        // 4) Apply the trait-key whitelist after all referenced rows exist.
        ApplyTraitKeyWhitelist(libraryDto, pool, registry);
        return registry;
    }

    /// <summary>
    /// Checks that the manifest ids and the non-excluded pooled entities of one kind match one to
    /// one, then registers the entities in manifest order.
    /// </summary>
    private static void RegisterExactOrdered<T>(
        IReadOnlyList<Guid> orderedIds,
        IReadOnlyList<T> pooledEntities,
        IReadOnlySet<Guid> excludedEntityIds,
        Func<T, Guid> getId,
        Action<T> register,
        string entityKind)
        where T : class
    {
        // ToDictionary throws if two live pooled entities share an id.
        var liveById = pooledEntities
            .Where(entity => !excludedEntityIds.Contains(getId(entity)))
            .ToDictionary(getId);
        // A repeated manifest id is rejected; for example, [A, A] has Count 2 but only 1 distinct
        // id.
        if (orderedIds.Count != orderedIds.Distinct().Count())
        {
            throw new PersistenceException($"The library manifest repeats {entityKind} registry membership.", "assemble canonical library registry", null);
        }

        // With duplicates ruled out, every id being live and the counts matching means the two
        // sets are equal. Example: manifest [A, B] against live {A, B, C} passes the membership
        // test, but 2 != 3, so this throws; Guid.Empty is never accepted.
        if (orderedIds.Any(id => id == Guid.Empty || !liveById.ContainsKey(id)) || orderedIds.Count != liveById.Count)
        {
            throw new PersistenceException($"The library manifest does not exactly match live {entityKind} records.", "assemble canonical library registry", null);
        }

        // Registration follows manifest order, not pool order.
        foreach (var id in orderedIds)
        {
            register(liveById[id]);
        }
    }

    private static void ApplyTraitKeyWhitelist(
        LibraryManagerDto libraryDto,
        ObjectPool pool,
        TagRegistry registry)
    {
        foreach (var (traitKeyIdValue, allowedTypeIdValues) in libraryDto.TraitKeyAllowedTypeIds)
        {
            if (!pool.TryGet<TraitKey>(traitKeyIdValue, out var traitKey))
            {
                throw new SqliteStoreValidationException(
                    $"Library trait-key whitelist references missing TraitKey {traitKeyIdValue}.");
            }

            // A fresh set replaces any whitelist the key already had, so the saved list becomes
            // the whole whitelist; an empty saved list leaves an empty set.
            registry.AllowedTypes[traitKey] = new HashSet<TagType>();
            foreach (var tagTypeIdValue in allowedTypeIdValues)
            {
                if (!pool.TryGet<TagType>(tagTypeIdValue, out var tagType))
                {
                    throw new SqliteStoreValidationException(
                        $"TraitKey {traitKeyIdValue} whitelist references missing TagType {tagTypeIdValue}.");
                }

                // Being in the pool is not enough: the type must also be in the registry's type
                // set.
                if (!registry.Types.Exists(tagType))
                {
                    throw new SqliteStoreValidationException(
                        $"TraitKey {traitKeyIdValue} whitelist references TagType {tagTypeIdValue} outside the tag registry.");
                }

                registry.AddTypeToTraitWhitelist(traitKey, tagType);
            }
        }
    }
}
