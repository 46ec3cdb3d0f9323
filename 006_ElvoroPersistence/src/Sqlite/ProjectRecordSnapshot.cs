#nullable enable

using System.Collections.Immutable;
using System.Security.Cryptography;

namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// One immutable durable project fact or concern identity.
/// </summary>
public sealed record ProjectRecord
{
    /// <summary>Creates a project record and snapshots the supplied opaque payload.</summary>
    /// <param name="area">The durable area.</param>
    /// <param name="recordKey">The deterministic key inside the area.</param>
    /// <param name="kind">The semantic record kind.</param>
    /// <param name="entityId">The optional entity identity.</param>
    /// <param name="payload">The opaque JSON-compatible payload bytes.</param>
    /// <param name="payloadHash">The SHA-256 payload hash.</param>
    public ProjectRecord(
        ProjectRecordArea area,
        string recordKey,
        string kind,
        string? entityId,
        ReadOnlySpan<byte> payload,
        ReadOnlySpan<byte> payloadHash)
    {
        // Enum.IsDefined rejects integer values cast to the enum that have no named member.
        if (!Enum.IsDefined(area))
        {
            throw new ArgumentOutOfRangeException(nameof(area));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(recordKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        // Null means the record has no entity; a supplied value must be non-blank and a canonical
        // GUID.
        if (entityId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(entityId);
            // "D" is the hyphenated 36-character form only; braces, parentheses or bare 32-digit
            // input fail here. The all-zero GUID is also refused.
            if (!Guid.TryParseExact(entityId, "D", out var entityGuid) || entityGuid == Guid.Empty)
            {
                throw new ArgumentException(
                    "Entity identity must be a non-empty D-format GUID.",
                    nameof(entityId));
            }

            // Rejects parseable but non-canonical spellings such as uppercase, so one entity
            // always has exactly one stored string form and ordinal key comparisons stay
            // consistent.
            if (!string.Equals(entityId, entityGuid.ToString("D"), StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Entity identity must use canonical lowercase D format.",
                    nameof(entityId));
            }
        }

        // Only the digest length is checked, not that it matches the payload; callers that already
        // hold a hash pass it through unverified, while Create always derives it.
        if (payloadHash.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                "Payload hash must be a SHA-256 digest.",
                nameof(payloadHash));
        }

        Area = area;
        RecordKey = recordKey;
        Kind = kind;
        EntityId = entityId;
        // Copies the span so later writes to the caller's buffer cannot change this record; an
        // empty payload is allowed and yields an empty array.
        Payload = ImmutableArray.Create(payload.ToArray());
        PayloadHash = ImmutableArray.Create(payloadHash.ToArray());
    }

    /// <summary>Creates a record and computes the SHA-256 payload identity.</summary>
    /// <param name="area">The durable area.</param>
    /// <param name="recordKey">The deterministic key inside the area.</param>
    /// <param name="kind">The semantic record kind.</param>
    /// <param name="entityId">The optional entity identity.</param>
    /// <param name="payload">The opaque JSON-compatible payload bytes.</param>
    /// <returns>The constructed immutable record.</returns>
    public static ProjectRecord Create(
        ProjectRecordArea area,
        string recordKey,
        string kind,
        string? entityId,
        ReadOnlySpan<byte> payload)
    {
        // An empty payload still hashes to a full 32-byte digest, so the length check in the
        // constructor always passes on this path.
        var payloadHash = SHA256.HashData(payload);
        return new ProjectRecord(area, recordKey, kind, entityId, payload, payloadHash);
    }

    /// <summary>Gets the durable area that owns this record.</summary>
    public ProjectRecordArea Area { get; }

    /// <summary>Gets the deterministic key inside the area.</summary>
    public string RecordKey { get; }

    /// <summary>Gets the semantic record kind.</summary>
    public string Kind { get; }

    /// <summary>Gets the optional entity identity.</summary>
    public string? EntityId { get; }

    /// <summary>Gets the immutable payload bytes as captured at construction.</summary>
    public ImmutableArray<byte> Payload { get; }

    /// <summary>Gets the SHA-256 digest of <see cref="Payload"/>.</summary>
    public ImmutableArray<byte> PayloadHash { get; }
}

/// <summary>
/// An immutable logical snapshot of all cache-participating project records.
/// </summary>
public sealed record ProjectRecordSnapshot
{
    /// <summary>Initializes a snapshot from independently obtained immutable collections.</summary>
    /// <param name="identity">The durable project and store identity.</param>
    /// <param name="projectFormatVersion">The project format version. Currently this must be <c>2</c>.</param>
    /// <param name="plannedMutationRevision">The mutation revision planned by the store receipt.</param>
    /// <param name="contentRootHash">The 32-byte recursive content root.</param>
    /// <param name="records">All cache-participating project records.</param>
    public ProjectRecordSnapshot(
        ProjectStoreIdentity identity,
        int projectFormatVersion,
        long plannedMutationRevision,
        ReadOnlySpan<byte> contentRootHash,
        IEnumerable<ProjectRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        if (identity.ProjectId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "Project identity cannot be empty.",
                nameof(identity));
        }

        if (identity.StoreInstanceId.Value == Guid.Empty)
        {
            throw new ArgumentException(
                "Store identity cannot be empty.",
                nameof(identity));
        }

        // Snapshots can only be built for format 2; any other version, older or newer, is refused
        // rather than written.
        if (projectFormatVersion != 2)
        {
            throw new ArgumentOutOfRangeException(
                nameof(projectFormatVersion),
                projectFormatVersion,
                "Only the current canonical project format can be written.");
        }

        // Zero is a valid revision; only negative values are rejected.
        if (plannedMutationRevision < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(plannedMutationRevision));
        }

        if (contentRootHash.Length != SHA256.HashSizeInBytes)
        {
            throw new ArgumentException(
                "Content root hash must be a SHA-256 digest.",
                nameof(contentRootHash));
        }

        // Materializes the sequence once, so a lazy or later-mutated source cannot change the
        // snapshot, and the null scan below sees the same items that get stored.
        var immutableRecords = records.ToImmutableArray();
        // Duplicate records and ordering are not checked here; the array keeps the order and
        // duplicates of the input.
        if (immutableRecords.Any(record => record is null))
        {
            throw new ArgumentException(
                "Project record snapshots cannot contain null records.",
                nameof(records));
        }

        Identity = identity;
        ProjectFormatVersion = projectFormatVersion;
        PlannedMutationRevision = plannedMutationRevision;
        // Copied for the same reason as the record payload; the root is taken as given and not
        // recomputed from Records.
        ContentRootHash = ImmutableArray.Create(contentRootHash.ToArray());
        Records = immutableRecords;
    }

    /// <summary>Gets the durable project and store identity.</summary>
    public ProjectStoreIdentity Identity { get; }

    /// <summary>Gets the project format version.</summary>
    public int ProjectFormatVersion { get; }

    /// <summary>Gets the mutation revision planned by the owning store receipt.</summary>
    public long PlannedMutationRevision { get; }

    /// <summary>Gets the recursive content root as captured at construction.</summary>
    public ImmutableArray<byte> ContentRootHash { get; }

    /// <summary>Gets all cache-participating immutable records.</summary>
    public ImmutableArray<ProjectRecord> Records { get; }
}
