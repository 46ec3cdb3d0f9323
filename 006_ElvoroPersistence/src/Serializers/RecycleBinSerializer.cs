/*
 * Converts the project recycle bin to and from a manifest of item identities. Serialize keeps only
 * each item's Id, in the bin's current order. Load rebuilds the bin by matching each listed id
 * against the separately restored recycle-area entities, and throws PersistenceException unless
 * the manifest and those entities correspond.
 */
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Structures.Tracks;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.SaveFeatures;

namespace Elvoro.Persistence.Serializers;

/// <summary>
/// Serializes the project-level recycle bin as an ordered set of recycle-area item identities.
/// Bodies are owned by their pool streams; membership validation stays outside pure core Track types.
/// </summary>
internal static class RecycleBinSerializer
{
    /// <summary>
    /// Only identities are written, in the order bin.Items.Items enumerates them; the bodies come
    /// back through Load's recycledEntities argument.
    /// </summary>
    internal static RecycleBinDto Serialize(RecycleBin bin)
    {
        return new RecycleBinDto
        {
            ItemIds = [.. bin.Items.Items.Select(static item => item.Id)],
        };
    }

    internal static RecycleBin Load(RecycleBinDto dto, IReadOnlyCollection<IRecyclable> recycledEntities)
    {
        // The restored entities are indexed by Id first, so a repeated identity is rejected before
        // any manifest entry is matched.
        var known = new Dictionary<Guid, IRecyclable>();
        foreach (IRecyclable recycledEntity in recycledEntities)
        {
            if (!known.TryAdd(recycledEntity.Id, recycledEntity))
                throw new PersistenceException($"Recycle-area entity identity {recycledEntity.Id:D} occurs more than once.", "load canonical recycle-bin record");
        }

        var items = TrackFactory.NewIdentityStack<IRecyclable>();
        foreach (Guid itemId in dto.ItemIds)
        {
            if (!known.TryGetValue(itemId, out IRecyclable? recycledEntity))
                throw new PersistenceException($"Recycle-bin manifest references missing recycle-area entity {itemId:D}.", "load canonical recycle-bin record");
            items.Add(recycledEntity);
        }
        // This catches a restored entity that no manifest entry claimed: three restored entities
        // and a manifest naming two of them give 2 != 3 and throw.
        if (items.Items.Count != known.Count)
            throw new PersistenceException("Recycle-bin manifest membership does not exactly match recycle-area records.", "load canonical recycle-bin record");

        return new RecycleBin(items);
    }
}
