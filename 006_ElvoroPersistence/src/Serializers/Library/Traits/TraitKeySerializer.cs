/*
 * Saves and restores trait keys as flat records holding an id, a name and placeholder text. Trait
 * keys have no children, so this serializer overrides no wiring step. Extract only builds the key
 * and registers it in the pool, where folder wiring can find it.
 */
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Ids;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Dtos.Library.Traits;
using Elvoro.Persistence.Registry;

namespace Elvoro.Persistence.Serializers.Library.Traits;

internal sealed class TraitKeySerializer : EntitySerializer<TraitKey, TraitKeyDto>
{
    public override int Layer => 0;

    public override string RecordKind => "entity.trait-key";

    protected override TraitKeyDto Serialize(TraitKey domain) => new()
    {
        Id = domain.Id.Value,
        Name = domain.Name,
        PlaceholderText = domain.PlaceholderText,
        IsHierarchy = false,
    };

    protected override TraitKey Extract(TraitKeyDto dto, ObjectPool pool)
    {
        var entity = new TraitKey(new TraitKeyId(dto.Id), dto.Name, dto.PlaceholderText);
        pool.Register(entity.Id.Value, entity);
        return entity;
    }

    /// <summary>
    /// Keys are collected only from the registry.
    /// </summary>
    protected override IEnumerable<TraitKey> CollectFrom(ProjectManager project) =>
        project.LibraryManager.Registry.TraitKeys.Items;
}
