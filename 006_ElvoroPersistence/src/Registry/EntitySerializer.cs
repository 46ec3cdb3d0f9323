using System.Text.Json;
using Elvoro.AppDomain.Project;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Registry;

/// <summary>
/// The non-generic base of every entity serializer: the write-side operations
/// that can be driven without knowing the domain or DTO type.
/// </summary>
internal abstract class EntitySerializerBase
{
    /// <summary>The write-side driver: walks the live project, yields the collected entities.</summary>
    internal abstract IEnumerable<CollectedEntity> CollectSerializedWithSources(ProjectManager project);

    /// <summary>
    /// Serializes one live domain object directly, paired with its source.
    /// </summary>
    internal abstract CollectedEntity SerializeRecordWithSource(object domain);
}

/// <summary>
/// The typed superclass of every concrete entity serializer.
///
/// The generic narrows what <see cref="EntitySerializerBase"/> hides behind <c>object</c>:
/// the domain type the serializer handles and the DTO type its record carries.
/// </summary>
internal abstract class EntitySerializer<TDomain, TDto> : EntitySerializerBase, IEntitySerializer
    where TDomain : class
    where TDto : class, IDto
{
    // DTOs decoded by Extract awaiting Assemble. Keyed by record id so a second
    // Extract of the same id replaces the earlier buffer: last write wins, and
    // AssembleAll sees each id at most once.
    private readonly Dictionary<Guid, TDto> _dtoBuffer = [];

    // The domain object each buffered DTO was extracted into, keyed alike, so the wiring pass can
    // attach children to the very instance Extract registered.
    private readonly Dictionary<Guid, TDomain> _extractedBuffer = [];

    /// <summary>Which save layer this entity belongs to.</summary>
    public abstract int Layer { get; }

    /// <summary>The <c>entity.*</c> record kind this serializer owns.</summary>
    public abstract string RecordKind { get; }

    /// <summary>The domain type this serializer handles.</summary>
    public Type DomainType => typeof(TDomain);

    /// <summary>
    /// Maps the live domain object to its JSON record / DTO. The object carries
    /// its own id, so the record is derivable from it alone.
    /// </summary>
    protected abstract TDto Serialize(TDomain domain);

    /// <summary>
    /// Runs <see cref="Assemble"/> for every buffered DTO.
    /// </summary>
    void IEntitySerializer.AssembleAll(ObjectPool pool)
    {
        // Each id appears once here, since a repeated Extract of an id overwrites its buffer
        // entry.
        foreach (var dto in _dtoBuffer.Values)
        {
            Assemble(dto, pool);
            WireCore(dto, _extractedBuffer[dto.Id], new RecordDecoder(RecordKind, dto.Id), pool);
        }
    }

    /// <summary>
    /// Attaches the children a folder record lists, once the whole pool is loaded. Runs after
    /// <see cref="Assemble"/> for the same record. Does nothing by default.
    /// </summary>
    protected virtual void WireCore(TDto dto, TDomain domain, RecordDecoder decoder, ObjectPool pool) { }

    /// <summary>
    /// Resolves the cross-entity references a buffered DTO carries against the
    /// pool, which by then holds every extracted object. Does nothing by default.
    /// </summary>
    protected virtual void Assemble(TDto dto, ObjectPool pool) { }
    object? IEntitySerializer.Extract(string json, ObjectPool pool)
    {
        // A JSON literal null deserializes to null and is skipped without calling the typed
        // Extract or buffering anything.
        var dto = JsonSerializer.Deserialize<TDto>(json, CanonicalJson.Options);
        if (dto is null) return null;
        var created = Extract(dto, pool);
        // Only objects that were actually created are buffered, so Assemble never runs for a DTO
        // whose Extract returned null.
        if (created is not null)
        {
            _dtoBuffer[dto.Id] = dto;
            _extractedBuffer[dto.Id] = created;
        }
        return created;
    }

    /// <summary>
    /// Yields this serializer's entities paired with their domain objects.
    /// </summary>
    internal sealed override IEnumerable<CollectedEntity> CollectSerializedWithSources(ProjectManager project)
    {
        foreach (var domain in CollectFrom(project))
        {
            // Lazy: nothing is serialized until the caller enumerates, and a Serialize failure
            // surfaces during that enumeration.
            yield return SerializeTypedRecord(domain);
        }
    }

    /// <summary>
    /// Checks that the object is this serializer's domain type and serializes it.
    /// </summary>
    internal sealed override CollectedEntity SerializeRecordWithSource(object domain)
    {
        ArgumentNullException.ThrowIfNull(domain);
        // Subtypes of TDomain are accepted too; any other type is rejected before Serialize is
        // called.
        if (domain is not TDomain typed)
        {
            throw new ArgumentException(
                $"Serializer '{RecordKind}' cannot serialize domain type '{domain.GetType().Name}'.",
                nameof(domain));
        }
        return SerializeTypedRecord(typed);
    }

    private CollectedEntity SerializeTypedRecord(TDomain domain)
    {
        var dto = Serialize(domain);
        // The record id is read from the DTO, so it is whatever Serialize put there, and the
        // payload uses the same canonical options that Extract reads with.
        return new CollectedEntity(domain, dto.Id, JsonSerializer.SerializeToUtf8Bytes(dto, CanonicalJson.Options));
    }

    /// <summary>Decodes a DTO into a new domain object; null means it was not decoded and is not buffered.</summary>
    protected abstract TDomain Extract(TDto dto, ObjectPool pool);
    /// <summary>Enumerates this serializer's entities from a project.</summary>
    protected abstract IEnumerable<TDomain> CollectFrom(ProjectManager project);
}
