/*
 * Builds an ordered, hashed snapshot of every persistence record for a project: entity records
 * from each registered serializer, recycle-bin entities, singleton manifests and asset-integrity
 * records. Collect first validates identities and scene-root membership, reads the mutation
 * generation, then gathers records into a dictionary keyed by area and record key. It rejects the
 * result if the generation moved during collection. AddEntityRecord and AddOrVerifyIdentical let
 * the same key arrive twice only when the content is identical, so duplicates reached by different
 * routes collapse while conflicts throw. Records are sorted by area, then by ordinal key, before
 * hashing, so the root hash does not depend on dictionary enumeration order.
 */
using System.Text;
using System.Text.Json;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Workspace.Items.Scenes.Data;
using Elvoro.Core.Ids;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Dtos.Library;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.ProjectSerializer.Write.Plan;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.SaveFeatures;
using Elvoro.Persistence.Serializers;

namespace Elvoro.Persistence.Sqlite;

public sealed class ProjectRecordCollector
{
    private readonly string _projectRoot;

    public ProjectRecordCollector(string projectRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        // The root is normalized once. A relative path is resolved against the current directory
        // at construction time, and every serializer registry and asset store created later uses
        // this same absolute root.
        _projectRoot = Path.GetFullPath(projectRoot);
    }

    public ProjectRecordSnapshot Collect(ProjectManager project, StoreInstanceId storeInstanceId,
        VerifiedAssetFileSet? priorVerifiedAssets = null)
    {
        ArgumentNullException.ThrowIfNull(project);
        // Both identities end up in the ProjectStoreIdentity of the snapshot, so an empty Guid in
        // either is refused before any work is done.
        if (project.Id.Value == Guid.Empty)
            throw new ArgumentException("Project identity must not be empty.", nameof(project));
        if (storeInstanceId.Value == Guid.Empty)
            throw new ArgumentException("Store identity must not be empty.", nameof(storeInstanceId));

        // Reject impossible canonical graphs before taking the snapshot generation.
        foreach (var workspace in project.Workspaces)
        {
            try
            {
                // An InvalidOperationException from either call is rewrapped as a
                // PersistenceException, so callers of Collect see one exception type for
                // collection failures.
                IReadOnlyList<SceneData> custody = LibrarySceneRecycleCustody.ForWorkspace(
                    workspace, project.LibraryRecycleBin);
                workspace.ThrowIfInvalidSceneRootMembership(custody);
            }
            catch (InvalidOperationException exception)
            {
                throw new PersistenceException(exception.Message, "collect canonical scene roots", exception);
            }
        }

        // The generation is read before any serialization and compared again after asset capture.
        // Any mutation in between makes the whole snapshot throw instead of mixing two states.
        long generation = project.MutationEvents.MutationGeneration;
        var serializers = SerializerRegistry.CreateDefault(_projectRoot);
        // The area is part of the key, so the same record key may exist once in Live and once in
        // Recycle.
        var records = new Dictionary<(ProjectRecordArea Area, string Key), ProjectRecord>();
        // Observations are keyed by entity id alone, across areas. The same id seen once as Live
        // and once as Recycle is therefore reported as a conflict.
        var entityObservations = new Dictionary<Guid, EntityObservation>();
        var recycledEntities = CollectRecycledEntities(project);

        // Exactly one area owns each root: the Recycle Bin is never a second
        // live root. Recycled scenes are therefore enumerated from their own
        // resident bin item and saved in the recycle area.
        foreach (var serializer in serializers.AllSerializers)
        {
            // A serializer that does not derive from EntitySerializerBase fails the whole
            // collection rather than being skipped, because skipping it would silently drop its
            // records.
            if (serializer is not EntitySerializerBase typed)
                throw new PersistenceException(
                    $"Serializer '{serializer.RecordKind}' does not expose source-aware record collection.",
                    "collect SQLite records");

            foreach (var serialized in typed.CollectSerializedWithSources(project))
            {
                // Recycle is chosen only when the bin holds the same runtime type and id and it is
                // the very same object. An unrelated live object with that id stays Live, and the
                // later bin pass then throws because two distinct objects share one id.
                ProjectRecordArea area = recycledEntities.TryGetValue(
                    (serializer.DomainType, serialized.Id), out var recyclable)
                    && ReferenceEquals(recyclable, serialized.Source)
                        ? ProjectRecordArea.Recycle
                        : ProjectRecordArea.Live;
                AddEntityRecord(records, entityObservations, area, serializer.RecordKind, serialized);
            }
        }

        // Every bin item is serialized directly, even if the serializer pass already reached it.
        // In that case AddEntityRecord sees the same source, area and payload and returns without
        // adding a second record.
        foreach (var recyclable in project.LibraryRecycleBin.Items.Items)
        {
            IEntitySerializer serializer;
            // A KeyNotFoundException from the lookup is rewrapped so the message names the
            // unregistered recycle-bin type.
            try { serializer = serializers.SerializerFor(recyclable.GetType()); }
            catch (KeyNotFoundException exception)
            {
                throw new PersistenceException(
                    $"Recycle-bin domain type '{recyclable.GetType().Name}' has no registered serializer.",
                    "collect SQLite records", exception);
            }
            if (serializer is not EntitySerializerBase typed)
                throw new PersistenceException(
                    $"Serializer '{serializer.RecordKind}' does not expose source-aware record collection.",
                    "collect SQLite records");
            CollectedEntity recycled = typed.SerializeRecordWithSource(recyclable);
            // The record key is built from the returned id, so a mismatch would store the bin item
            // under another entity's identity.
            if (recycled.Id != recyclable.Id)
                throw new PersistenceException(
                    $"Serializer '{serializer.RecordKind}' returned an id different from its recycled entity.",
                    "collect SQLite records");
            AddEntityRecord(records, entityObservations, ProjectRecordArea.Recycle, serializer.RecordKind, recycled);
        }

        // Manifests are singleton records, not snapshots of every library row.
        // Their canonical wire contracts are already owned by the serializers;
        // SQLite must reuse those bytes and never invent a schema in Sqlite/.
        foreach (var manifest in ManifestCollector.CollectLogical(project))
            AddSingletonRecord(records, manifest.RecordKey, manifest.Kind,
                Encoding.UTF8.GetBytes(manifest.Json));

        // Serialized with CanonicalJson.Options so the bytes match the other canonical manifests.
        // The key and kind literals here are the only place this record's identity is defined.
        var recycleManifest = RecycleBinSerializer.Serialize(project.LibraryRecycleBin);
        var recycleManifestJson = JsonSerializer.Serialize(recycleManifest, CanonicalJson.Options);
        AddSingletonRecord(records, "manifest:recycle-bin.library", "manifest.recycle-bin.library",
            Encoding.UTF8.GetBytes(recycleManifestJson));

        // Preserve the exact byte payload owned by UsageHistoryStore rather
        // than adding a second, incompatible projection format in Sqlite/.
        AddSingletonRecord(records, "manifest:usage-history", "manifest.usage-history",
            Encoding.UTF8.GetBytes(UsageHistoryStore.SerializeCanonical(project)));

        // The closed beta feedback ledger is singleton user data. It is
        // neither a Library entity nor a generated deterministic report.
        AddSingletonRecord(records, "manifest:beta-feedback", "manifest.beta-feedback",
            Encoding.UTF8.GetBytes(BetaFeedbackStore.Serialize(project)));

        // This must run after all entity records are added, because it scans the collected
        // image-asset records to decide which asset files to capture.
        AddAssetIntegrityRecords(records, project, priorVerifiedAssets);

        if (project.MutationEvents.MutationGeneration != generation)
            throw new PersistenceException("The project changed while its immutable persistence snapshot was being collected.",
                "collect SQLite records");

        // Area is compared by its enum value, then record key by ordinal comparison, so the order
        // does not depend on culture.
        var orderedRecords = records.Values
            .OrderBy(static record => record.Area)
            .ThenBy(static record => record.RecordKey, StringComparer.Ordinal)
            .ToArray();
        // The same literal 2 is passed to the hasher and to the snapshot, so the hash is labelled
        // with the value it was computed with.
        var rootHash = ProjectContentHasher.ComputeRootHash(2, orderedRecords);
        return new ProjectRecordSnapshot(new ProjectStoreIdentity(project.Id, storeInstanceId),
            2, generation, rootHash.AsSpan(), orderedRecords);
    }

    /// <summary>
    /// Turns each collected image-asset entity into an asset-integrity record. It captures a fresh
    /// file reference when the file is present, and falls back to a prior verified reference only
    /// when that reference has the same canonical relative path.
    /// </summary>
    private void AddAssetIntegrityRecords(IDictionary<(ProjectRecordArea Area, string Key), ProjectRecord> records,
        ProjectManager project, VerifiedAssetFileSet? priorVerifiedAssets)
    {
        var assetFiles = new AssetFileStore(_projectRoot);
        var representedPaths = new HashSet<string>(StringComparer.Ordinal);
        var availableAssets = new List<(ProjectRecordArea Area, AssetId AssetId, string Path)>();
        var representablePriorReferences = new List<(ProjectRecordArea Area, AssetFileReference Reference)>();
        // With no prior set this is empty. ToDictionary throws if the prior set repeats an
        // AssetId.
        Dictionary<AssetId, AssetFileReference> priorVerifiedByAsset =
            priorVerifiedAssets?.References.ToDictionary(static reference => reference.AssetId)
            ?? [];
        // ToDictionary throws on duplicate asset ids in the domain graph, so a graph that repeats
        // an image asset id cannot reach the checks below.
        var graphAssets = ImageAssetGraphCollector.CollectAll(project).ToDictionary(static asset => asset.Id);

        // This covers image-asset records in both the Live and Recycle areas. The area of each
        // record is carried into the integrity record it produces.
        foreach (var image in records.Values
            .Where(static record => string.Equals(record.Kind, "entity.image-asset", StringComparison.Ordinal))
            .ToArray())
        {
            ImageAssetDto dto;
            try
            {
                // A null result is turned into a JsonException so the same catch reports it as
                // invalid canonical JSON.
                dto = JsonSerializer.Deserialize<ImageAssetDto>(image.Payload.AsSpan(), CanonicalJson.Options)
                    ?? throw new JsonException("Image asset payload is null.");
            }
            catch (JsonException exception)
            {
                throw new PersistenceException("An image asset produced invalid canonical JSON.",
                    "collect SQLite asset records", exception);
            }

            var assetId = new AssetId(dto.Id);
            // The asset id must be non-empty, must equal the record's entity id in "D" format, and
            // must own its LocalPath. Any failure rejects the save.
            if (assetId == AssetId.None
                || image.EntityId != assetId.Value.ToString("D")
                || !AssetFileReference.IsCanonicalRelativePath(assetId, dto.LocalPath))
            {
                throw new PersistenceException(
                    $"Image asset '{image.EntityId}' does not reference its canonical asset path.",
                    "collect SQLite asset records");
            }
            // Paths must be unique across both areas, because each path yields at most one
            // integrity record per area.
            if (!representedPaths.Add(dto.LocalPath))
            {
                throw new PersistenceException(
                    $"Image asset path '{dto.LocalPath}' occurs more than once.",
                    "collect SQLite asset records");
            }
            if (!graphAssets.TryGetValue(assetId, out var imageAsset))
            {
                throw new PersistenceException(
                    $"Image asset '{image.EntityId}' is absent from the domain graph.",
                    "collect SQLite asset records");
            }

            // An asset that is unavailable or has no file on disk gets no fresh capture. It is
            // represented only by a matching prior reference, and otherwise gets no integrity
            // record at all.
            if (imageAsset.IsAvailable && File.Exists(imageAsset.LocalPath))
            {
                availableAssets.Add((image.Area, assetId, dto.LocalPath));
            }
            else if (priorVerifiedByAsset.TryGetValue(assetId, out var priorReference)
                     && string.Equals(priorReference.RelativePath, dto.LocalPath, StringComparison.Ordinal))
            {
                representablePriorReferences.Add((image.Area, priorReference));
            }
        }

        // File I/O is intentionally outside the SQLite transaction. Verified
        // metadata is committed atomically with its parent project generation;
        // a changed file is ordinary damage, not a failed canonical save.
        foreach (var available in availableAssets)
        {
            try
            {
                // CaptureReference reads the file on disk. An IOException or
                // UnauthorizedAccessException falls back to the prior reference, and if none
                // matches, the asset is simply left without a record.
                AssetFileReference reference = assetFiles.CaptureReference(available.AssetId, available.Path);
                AddOrVerifyIdentical(records, AssetIntegrityRecordCodec.Create(available.Area, reference));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // An unreadable file keeps its prior verified reference when
                // that reference names the same canonical path.
                if (priorVerifiedByAsset.TryGetValue(available.AssetId, out var priorReference)
                    && string.Equals(priorReference.RelativePath, available.Path, StringComparison.Ordinal))
                {
                    AddOrVerifyIdentical(records, AssetIntegrityRecordCodec.Create(available.Area, priorReference));
                }
            }
        }

        // These assets were unavailable or absent during collection. Reusing their prior reference
        // keeps the last verified metadata in the new generation.
        foreach (var missing in representablePriorReferences)
            AddOrVerifyIdentical(records, AssetIntegrityRecordCodec.Create(missing.Area, missing.Reference));
    }

    /// <summary>
    /// Indexes bin items by runtime type and id. For example, two items with one id but different
    /// types throw "colliding"; two items with one id and the same type throw "duplicate".
    /// </summary>
    private static Dictionary<(Type DomainType, Guid EntityId), IRecyclable> CollectRecycledEntities(ProjectManager project)
    {
        var entities = new Dictionary<(Type, Guid), IRecyclable>();
        var identityTypes = new Dictionary<Guid, Type>();
        foreach (var recyclable in project.LibraryRecycleBin.Items.Items)
        {
            if (identityTypes.TryGetValue(recyclable.Id, out var existingType)
                && existingType != recyclable.GetType())
            {
                throw new PersistenceException(
                    $"Recycle bin contains colliding entity id '{recyclable.Id:D}'.",
                    "collect SQLite records");
            }
            identityTypes[recyclable.Id] = recyclable.GetType();
            if (!entities.TryAdd((recyclable.GetType(), recyclable.Id), recyclable))
            {
                throw new PersistenceException(
                    $"Recycle bin contains duplicate entity id '{recyclable.Id:D}'.",
                    "collect SQLite records");
            }
        }
        return entities;
    }

    private static void AddEntityRecord(
        IDictionary<(ProjectRecordArea Area, string Key), ProjectRecord> records,
        IDictionary<Guid, EntityObservation> entityObservations,
        ProjectRecordArea area,
        string recordKind,
        CollectedEntity serialized)
    {
        Guid entityId = serialized.Id;
        if (entityId == Guid.Empty)
            throw new PersistenceException($"Serializer '{recordKind}' produced an empty entity id.",
                "collect SQLite records");

        // The key depends on kind and id, so two routes that report different kinds for one id
        // produce different keys. The kind check below catches this before a second record can be
        // stored.
        string key = ProjectRecordKeys.Entity(recordKind, entityId);
        var record = ProjectRecord.Create(area, key, recordKind, entityId.ToString("D"), serialized.Payload);

        // The first observation of an id wins. Later ones must come from the same object and match
        // its kind, area and payload bytes exactly, or collection fails.
        if (entityObservations.TryGetValue(entityId, out var existing))
        {
            // Entity ids are global workspace-item identities. The same domain
            // entity may legitimately be reachable through both its template
            // and instance serializer, but those routes must produce identical
            // canonical content. Colliding identities or divergent payloads
            // are impossible graphs and must not be hidden by deduplication.
            if (!ReferenceEquals(existing.Source, serialized.Source))
            {
                throw new PersistenceException(
                    $"Distinct domain objects share entity id '{entityId:D}'.",
                    "collect SQLite records");
            }
            if (!string.Equals(existing.Record.Kind, recordKind, StringComparison.Ordinal)
                || existing.Record.Area != area
                || !existing.Record.Payload.AsSpan().SequenceEqual(record.Payload.AsSpan()))
            {
                throw new PersistenceException(
                    $"Entity id '{entityId:D}' produced conflicting canonical records.",
                    "collect SQLite records");
            }
            return;
        }

        entityObservations.Add(entityId, new(serialized.Source, record));
        // A repeated id has already returned above, so TryAdd fails only when a different entity
        // id produced the same area and key.
        if (!records.TryAdd((record.Area, record.RecordKey), record))
            throw new PersistenceException($"Persistence enumeration produced duplicate record '{record.Area}/{record.RecordKey}'.",
                "collect SQLite records");
    }

    private static void AddSingletonRecord(IDictionary<(ProjectRecordArea Area, string Key), ProjectRecord> records,
        string recordKey, string recordKind, ReadOnlySpan<byte> payload)
    {
        // Singletons are always Live with a null entity id. A repeated key is accepted only when
        // kind and payload are byte-identical.
        AddOrVerifyIdentical(records, ProjectRecord.Create(ProjectRecordArea.Live, recordKey, recordKind, null, payload));
    }

    private static void AddOrVerifyIdentical(IDictionary<(ProjectRecordArea Area, string Key), ProjectRecord> records,
        ProjectRecord record)
    {
        var key = (record.Area, record.RecordKey);
        // Area and record key form the dictionary key, so only kind, entity id and payload bytes
        // remain to be compared for a repeat.
        if (records.TryAdd(key, record)) return;

        var existing = records[key];
        if (string.Equals(existing.Kind, record.Kind, StringComparison.Ordinal)
            && string.Equals(existing.EntityId, record.EntityId, StringComparison.Ordinal)
            && existing.Payload.AsSpan().SequenceEqual(record.Payload.AsSpan()))
            return;

        throw new PersistenceException(
            $"Persistence enumeration produced conflicting record '{record.Area}/{record.RecordKey}'.",
            "collect SQLite records");
    }

    /// <summary>
    /// Source is compared by reference, so two equal but distinct objects with one id are treated
    /// as a collision.
    /// </summary>
    private sealed record EntityObservation(object Source, ProjectRecord Record);
}
