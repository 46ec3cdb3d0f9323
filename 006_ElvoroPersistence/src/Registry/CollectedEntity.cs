namespace Elvoro.Persistence.Registry;

/// <summary>
/// One serialized entity, traveling with the domain object it came from.
///
/// <c>Source</c> is a local, in-memory handle; only <c>Id</c> and
/// <c>Payload</c> describe the serialized record.
/// </summary>
internal sealed record CollectedEntity(object Source, Guid Id, byte[] Payload);
