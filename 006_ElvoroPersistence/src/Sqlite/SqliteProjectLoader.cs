/*
 * Rebuilds a live project from a SQLite record store and turns almost every failure into
 * SqliteStoreValidationException. The strict reader supplies a record catalog, store metadata and
 * the committed asset list. Asset files are sorted by readability, the singleton manifests are
 * claimed and checked, and the entity records are extracted per serializer into one shared
 * ObjectPool before any serializer assembles cross-references. The library roots and the recycle
 * bin are then checked for exact membership before the project is assembled and hydration is
 * completed on the mutation hub. Records are re-derived from the live project and must match the
 * stored catalog, and each catalog record must have been claimed before RequireAllClaimed passes.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Elvoro.AppDomain.GlobalSupport.Interfaces;
using Elvoro.AppDomain.Library.Definitions;
using Elvoro.AppDomain.Library.Tags.TagItems;
using Elvoro.AppDomain.Project;
using Elvoro.AppDomain.Settings;
using Elvoro.Core.Structures.Pools;
using Elvoro.Persistence.Assets;
using Elvoro.Persistence.Dtos.Manifests;
using Elvoro.Persistence.ProjectSerializer;
using Elvoro.Persistence.ProjectSerializer.Load;
using Elvoro.Persistence.Registry;
using Elvoro.Persistence.Serializers;

namespace Elvoro.Persistence.Sqlite;

/// <summary>Builds a live project from a strict store snapshot and gates handoff.</summary>
public static class SqliteProjectLoader
{
    /// <summary>
    /// Emits no byte-order mark and throws on invalid UTF-8, so a payload with bad bytes fails
    /// decoding. The outer catch in Load then wraps that failure, where a lenient decoder would
    /// have substituted characters silently.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    /// <summary>
    /// Loads the file-backed project; every malformed or inconsistent stored payload rejects through the
    /// distinguishable validation type before any handoff.
    /// </summary>
    public static SqliteProjectLoadResult Load(
        string databasePath,
        string projectRoot,
        IMutationEvents mutationEvents,
        CancellationToken cancellationToken = default)
    {
        // These guards sit before the try, so their argument exceptions reach the caller
        // unwrapped.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectRoot);
        ArgumentNullException.ThrowIfNull(mutationEvents);

        // Validation and cancellation exceptions pass through this try unchanged; any other
        // exception is wrapped with a generic reconstruction message.
        try
        {
            // === Strict reconstruction: classification and typed errors live in the reader ===
            var strictRead = StrictProjectRecordReader.Read(databasePath);
            var catalog = strictRead.Catalog;
            // Holds only the assets whose file verified; it later decides each reachable asset's
            // IsAvailable flag.
            HashSet<Elvoro.Core.Ids.AssetId> readableAssetIds;
            // Keeps both available and transiently unreadable references, and drops only those
            // that are definitively unavailable.
            ImmutableArray<AssetFileReference> loadedAssetReferences;
            try
            {
                // The store is built inside the inner try so a malformed project root gets the
                // asset-specific message.
                var assetStore = new AssetFileStore(projectRoot);
                readableAssetIds = [];
                var loadedReferences = ImmutableArray.CreateBuilder<AssetFileReference>(strictRead.CommittedAssets.Length);
                foreach (var reference in strictRead.CommittedAssets)
                {
                    // For example, given three committed references where one verifies, one fails
                    // Verify and one throws IOException, the loaded list keeps two references and
                    // the readable set holds one id.
                    var outcome = ClassifyAssetReadability(assetStore, reference);
                    if (outcome == AssetReadabilityOutcome.DefinitivelyUnavailable)
                    {
                        continue; // an absent committed file is represented by availability=false
                    }

                    loadedReferences.Add(reference);
                    if (outcome == AssetReadabilityOutcome.Available)
                    {
                        readableAssetIds.Add(reference.AssetId);
                    }
                }

                loadedAssetReferences = loadedReferences.ToImmutable();
            }
            catch (Exception error) when (error is InvalidOperationException or ArgumentException or IOException)
            {
                throw new SqliteStoreValidationException(
                    "The committed asset file set is malformed or cannot be safely inspected.", error);
            }
            // Built from the filtered references, this set is used again when records are
            // re-derived for comparison and is returned in the result.
            var assetFiles = new VerifiedAssetFileSet(projectRoot, strictRead.Metadata, loadedAssetReferences);
            // asset.file rows carry no entity serializer and are claimed up front.
            foreach (var record in catalog.Records.Where(static record => string.Equals(record.Kind, "asset.file", StringComparison.Ordinal)))
            {
                // Without these claims RequireAllClaimed would fail, because no serializer loop
                // matches the asset.file kind.
                catalog.Claim(record.Area, record.RecordKey);
            }

            // === Required singleton manifests ===
            var projectRoot_manifest = ClaimManifest<ProjectRootDto>(catalog, "manifest:project-root", "manifest.project-root");
            var libraryManifest = ClaimManifest<LibraryManagerDto>(catalog, "manifest:library", "manifest.library");
            var workspaceManifest = ClaimManifest<WorkspaceManagerDto>(catalog, "manifest:workspace", "manifest.workspace");
            var corkboardManifest = ClaimManifest<CorkboardManagerDto>(catalog, "manifest:corkboard", "manifest.corkboard");
            var mapManifest = ClaimManifest<MapManagerDto>(catalog, "manifest:map", "manifest.map");
            var recycleManifest = ClaimManifest<RecycleBinDto>(catalog, "manifest:recycle-bin.library", "manifest.recycle-bin.library");
            var usageManifest = ClaimSingleton(catalog, "manifest:usage-history", "manifest.usage-history");
            var betaManifest = ClaimSingleton(catalog, "manifest:beta-feedback", "manifest.beta-feedback");
            // Ties the manifest to the store metadata so that a project root belonging to another
            // project is rejected.
            if (projectRoot_manifest.Id != strictRead.Metadata.Identity.ProjectId.Value)
            {
                throw new SqliteStoreValidationException("Project manifest identity does not match store metadata.");
            }

            // Only schema version 2 is accepted; any other value rejects the store.
            if (projectRoot_manifest.SchemaVersion != 2)
            {
                throw new SqliteStoreValidationException(
                    $"Project manifest schema version {projectRoot_manifest.SchemaVersion} is not supported.");
            }

            // === Entity extraction in deterministic area/key order, then a dependency-bearing assembly pass ===
            var serializers = SerializerRegistry.CreateDefault(projectRoot);
            // The pool is shared by every serializer's Extract and AssembleAll, so all entities
            // must be extracted before any assembly resolves references.
            var pool = new ObjectPool();
            var extracted = new Dictionary<(ProjectRecordArea Area, string Key), object>();
            // Spans all kinds and areas, so the same Guid stored in both the live and recycle
            // areas is rejected as a duplicate.
            var live = new HashSet<Guid>();
            foreach (var serializer in serializers.AllSerializers)
            {
                // Records are ordered by area and then by ordinal key, and ToArray fixes the
                // sequence before claiming starts.
                foreach (var record in catalog.Records
                             .Where(record => string.Equals(record.Kind, serializer.RecordKind, StringComparison.Ordinal))
                             .OrderBy(static record => record.Area)
                             .ThenBy(static record => record.RecordKey, StringComparer.Ordinal)
                             .ToArray())
                {
                    // Checked once per record; the resulting OperationCanceledException is
                    // rethrown as is rather than wrapped.
                    cancellationToken.ThrowIfCancellationRequested();
                    var claimed = catalog.Claim(record.Area, record.RecordKey);
                    var id = ValidateEntityAddress(claimed, serializer.RecordKind);
                    if (!live.Add(id))
                    {
                        throw new SqliteStoreValidationException(
                            $"Entity identity '{id:D}' occurs more than once in the record catalog.");
                    }

                    // Strict decoding runs first, so a payload with invalid UTF-8 never reaches
                    // the serializer.
                    var value = serializer.Extract(StrictUtf8.GetString(claimed.Payload.AsSpan()), pool);
                    // The result must implement IUnique and carry the id from the catalog address,
                    // so a payload whose body names another entity is rejected.
                    if (value is not Elvoro.Core.Support.Interfaces.BaseProperties.IUnique typed || typed.Id != id)
                    {
                        throw new SqliteStoreValidationException(
                            $"Record '{claimed.Area}/{claimed.RecordKey}' did not reconstruct its declared entity.");
                    }

                    extracted.Add((claimed.Area, claimed.RecordKey), value);
                }
            }

            // Runs after extraction but before assembly, so a record of an unrecognised kind
            // rejects the load before any cross-reference resolution.
            RejectUnknownCatalogRecords(catalog, serializers);

            // === Assemble: a lookup miss means malformed stored data, a contract defect, or corruption ===
            foreach (var serializer in serializers.AllSerializers)
            {
                serializer.AssembleAll(pool);
            }

            // Every record must have been claimed by this point: asset rows and manifests up
            // front, entity records in the extraction loop.
            catalog.RequireAllClaimed();

            // Entities are treated as recycled because of the area their record came from; the ids
            // exclude them from the live root checks below.
            var recycled_entities = extracted.Where(static pair => pair.Key.Area == ProjectRecordArea.Recycle)
                .Select(static pair => pair.Value)
                .ToArray();
            var recycled_ids = recycled_entities
                .Cast<Elvoro.Core.Support.Interfaces.BaseProperties.IUnique>()
                .Select(static item => item.Id)
                .ToHashSet();

            var traitRegistry = LibraryLayerLoader.BuildTagRegistry(libraryManifest, pool, recycled_ids);
            // The root must be non-empty, must not be recycled and must resolve in the pool as a
            // TraitKeyFolder, otherwise the load rejects.
            if (libraryManifest.RootTraitKeyFolderId == Guid.Empty
                || recycled_ids.Contains(libraryManifest.RootTraitKeyFolderId)
                || !pool.TryGet(libraryManifest.RootTraitKeyFolderId, out TraitKeyFolder? traitKeyRoot))
            {
                throw new SqliteStoreValidationException("Library root TraitKeyFolder is missing from the live entity catalog.");
            }

            // The cycle check starts only from the live root and follows child TraitKeyFolders.
            ProjectAssembler.RequireAcyclicFolderTree<TraitKeyFolder>([traitKeyRoot], static folder => folder.Items.Items
                .OfType<TraitKeyFolder>(), "TraitKeyFolder");
            RequireExactTraitRootMembership(traitRegistry, traitKeyRoot);

            // Each of the three definition roots must resolve in the pool with its own kind and
            // must not be recycled.
            var metricRoot = RequireDefinitionRoot(
                libraryManifest.MetricRootFolderId,
                LibraryDefinitionKind.Metric,
                recycled_ids,
                pool);
            var markerRoot = RequireDefinitionRoot(
                libraryManifest.MarkerRootFolderId,
                LibraryDefinitionKind.Marker,
                recycled_ids,
                pool);
            var outcomeRoot = RequireDefinitionRoot(
                libraryManifest.OutcomeRootFolderId,
                LibraryDefinitionKind.Outcome,
                recycled_ids,
                pool);
            var definitionRoots = new[] { metricRoot, markerRoot, outcomeRoot };

            // Walks all three roots together, so a cycle through any definition folder rejects the
            // load.
            ProjectAssembler.RequireAcyclicFolderTree(definitionRoots, static folder => folder.Items.Items
                .OfType<LibraryDefinitionFolder>(), "LibraryDefinitionFolder");
            // Recycled definition folders are included in the membership checks, so items inside
            // them still count toward the manifest id lists.
            var recycledDefinitions = recycled_entities
                .OfType<LibraryDefinitionFolder>()
                .ToArray();
            RequireExactDefinitionRootMembership(
                metricRoot,
                recycledDefinitions.Where(static folder => folder.Kind == LibraryDefinitionKind.Metric),
                libraryManifest.MetricKeyIds,
                nameof(libraryManifest.MetricKeyIds));
            RequireExactDefinitionRootMembership(
                markerRoot,
                recycledDefinitions.Where(static folder => folder.Kind == LibraryDefinitionKind.Marker),
                libraryManifest.MarkerIds,
                nameof(libraryManifest.MarkerIds));
            RequireExactDefinitionRootMembership(
                outcomeRoot,
                recycledDefinitions.Where(static folder => folder.Kind == LibraryDefinitionKind.Outcome),
                libraryManifest.OutcomeIds,
                nameof(libraryManifest.OutcomeIds));

            // The Cast on the next statement depends on this check; without it a non-recyclable
            // entity would throw InvalidCastException and get the generic message.
            if (recycled_entities.Any(static entity => entity is not IRecyclable))
            {
                throw new SqliteStoreValidationException("The recycle record set contains an entity that is not recyclable.");
            }

            var recycled = recycled_entities.Cast<IRecyclable>().ToArray();
            var bin = RecycleBinSerializer.Load(recycleManifest, recycled);
            // The bin built from the manifest must hold exactly the entities extracted from the
            // recycle area.
            RequireExactBinMembership(bin, recycled);
            // === Assemble the live project and load side stores with their public, enforcing APIs ===
            var project = ProjectAssembler.AssembleProject(
                projectRoot_manifest,
                workspaceManifest,
                libraryManifest,
                traitRegistry,
                traitKeyRoot,
                metricRoot,
                markerRoot,
                outcomeRoot,
                corkboardManifest,
                mapManifest,
                bin,
                pool,
                mutationEvents,
                cancellationToken);
            // Side stores load from their raw manifest payloads once the assembled project exists
            // to receive them.
            UsageHistoryStore.LoadCanonical(project, usageManifest.Payload.AsSpan());
            BetaFeedbackStore.LoadCanonical(project, betaManifest.Payload.AsSpan());

            // === Every reachable asset is selected from one graph; committed media remains present ===
            foreach (var asset in ImageAssetGraphCollector.CollectAll(project))
            {
                asset.IsAvailable = readableAssetIds.Contains(asset.Id);
            }

            // Only the concrete MutationEvents type can complete hydration; any other
            // implementation is rejected at this point, after assembly.
            if (mutationEvents is not MutationEvents mutationHub)
            {
                throw new SqliteStoreValidationException(
                    "Strict project loading requires the canonical project mutation hub.");
            }

            // Hydration is completed before re-derivation, so the comparison runs against the
            // project in the state it is handed off in.
            mutationHub.CompleteHydrationForHandoff();

            // The ids of unavailable assets go to the comparison, and their count appears in the
            // mismatch message.
            var assetEntityIds = ImageAssetGraphCollector.CollectAll(project)
                .Where(static asset => !asset.IsAvailable)
                .Select(static asset => asset.Id.Value)
                .ToHashSet();

            var derived = new ProjectRecordCollector(projectRoot);
            // Re-derives records from the live project using the stored store-instance id and the
            // same verified asset set.
            var derivation = derived.Collect(
                project,
                strictRead.Metadata.Identity.StoreInstanceId,
                assetFiles);
            // === Reconstructed records and every asset.file row must match the source ===
            if (!ProjectRecordEquivalence.Compare(catalog.Records, derivation.Records, assetEntityIds))
            {
                throw new SqliteStoreValidationException(
                    ProjectRecordEquivalence.DescribeMismatch(assetEntityIds.Count, "Strict load"));
            }

            // The admission is built from the path and metadata that were just validated.
            return new SqliteProjectLoadResult(
                project,
                strictRead.Metadata,
                new ProjectStoreAdmission(databasePath, strictRead.Metadata),
                assetFiles);
        }
        catch (SqliteStoreValidationException)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            // Exceptions such as JsonException, decoder failures or lookup misses during assembly
            // all surface as the validation type.
            throw new SqliteStoreValidationException("The project store failed strict semantic reconstruction.", error);
        }
    }

    /// <summary>
    /// Verify returning true gives Available and false gives DefinitivelyUnavailable; IOException
    /// and UnauthorizedAccessException give TransientlyUnreadable. Any other exception propagates
    /// to the caller's catch clauses.
    /// </summary>
    private static AssetReadabilityOutcome ClassifyAssetReadability(AssetFileStore store, AssetFileReference reference)
    {
        try
        {
            return store.Verify(reference) ? AssetReadabilityOutcome.Available : AssetReadabilityOutcome.DefinitivelyUnavailable;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return AssetReadabilityOutcome.TransientlyUnreadable;
        }
    }

    /// <summary>
    /// A JSON null payload gets a specific message, while malformed JSON throws from the
    /// deserializer and is wrapped by Load.
    /// </summary>
    private static TDto ClaimManifest<TDto>(
        ProjectRecordCatalog catalog,
        string recordKey,
        string expectedKind)
    {
        var record = ClaimSingleton(catalog, recordKey, expectedKind);
        return JsonSerializer.Deserialize<TDto>(record.Payload.AsSpan(), CanonicalJson.Options)
               ?? throw new SqliteStoreValidationException($"Required manifest '{recordKey}' contains JSON null.");
    }

    /// <summary>
    /// Looks up the key only in the live area; the record's kind must match exactly and it must
    /// carry no entity id.
    /// </summary>
    private static ProjectRecord ClaimSingleton(
        ProjectRecordCatalog catalog,
        string recordKey,
        string expectedKind)
    {
        var record = catalog.Claim(ProjectRecordArea.Live, recordKey);
        if (!string.Equals(record.Kind, expectedKind, StringComparison.Ordinal) || record.EntityId is not null)
        {
            throw new SqliteStoreValidationException(
                $"Required manifest '{recordKey}' has invalid catalog metadata.");
        }

        return record;
    }

    /// <summary>
    /// EntityId must parse in hyphenated "D" form, must not be Guid.Empty, and the record key must
    /// equal the key ProjectRecordKeys.Entity builds from the kind and the parsed id. A record
    /// filed under a key that names another id or kind is therefore rejected.
    /// </summary>
    private static Guid ValidateEntityAddress(ProjectRecord record, string expectedKind)
    {
        if (record.EntityId is null
            || !Guid.TryParseExact(record.EntityId, "D", out var id)
            || id == Guid.Empty
            || !string.Equals(record.RecordKey, ProjectRecordKeys.Entity(expectedKind, id), StringComparison.Ordinal))
        {
            throw new SqliteStoreValidationException(
                $"Entity record '{record.Area}/{record.RecordKey}' has invalid catalog identity.");
        }

        return id;
    }

    /// <summary>
    /// A record passes if its kind is a serializer kind or asset.file, or if its key is one of the
    /// singleton manifest keys. Singleton kinds are not listed because ClaimSingleton already
    /// checks them.
    /// </summary>
    private static void RejectUnknownCatalogRecords(ProjectRecordCatalog catalog, SerializerRegistry serializers)
    {
        var knownKinds = serializers.AllSerializers
            .Select(static serializer => serializer.RecordKind)
            .ToHashSet(StringComparer.Ordinal);
        knownKinds.Add("asset.file");
        var singletonKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "manifest:project-root",
            "manifest:library",
            "manifest:workspace",
            "manifest:corkboard",
            "manifest:map",
            "manifest:recycle-bin.library",
            "manifest:usage-history",
            "manifest:beta-feedback",
        };
        var unknown = catalog.Records.FirstOrDefault(record =>
            !knownKinds.Contains(record.Kind) && !singletonKeys.Contains(record.RecordKey));
        if (unknown is not null)
        {
            throw new SqliteStoreValidationException(
                $"Stored record '{unknown.Area}/{unknown.RecordKey}' has an unknown kind.");
        }
    }

    /// <summary>
    /// Counts must match and each bin item must be the same instance as one of the recycle-area
    /// entities, compared by reference, not by id.
    /// </summary>
    private static void RequireExactBinMembership(RecycleBin bin, IReadOnlyList<IRecyclable> expectedEntities)
    {
        var bin_entities = bin.Items.Items.ToArray();
        if (bin_entities.Length != expectedEntities.Count
            || bin_entities.Any(entity => !expectedEntities.Any(stored => ReferenceEquals(stored, entity))))
        {
            throw new SqliteStoreValidationException(
                "The library recycle-bin manifest membership does not exactly match its recycle-area records.");
        }
    }

    /// <summary>
    /// The root is rejected if its id is empty or recycled, if it is absent from the pool as a
    /// LibraryDefinitionFolder, or if its kind differs from the expected one.
    /// </summary>
    private static LibraryDefinitionFolder RequireDefinitionRoot(
        Guid rootId,
        LibraryDefinitionKind expectedKind,
        IReadOnlySet<Guid> recycledIds,
        ObjectPool pool)
    {
        if (rootId == Guid.Empty
            || recycledIds.Contains(rootId)
            || !pool.TryGet(rootId, out LibraryDefinitionFolder? folder)
            || folder.Kind != expectedKind)
        {
            throw new SqliteStoreValidationException(
                $"Library {expectedKind} definition root is missing or has the wrong family.");
        }

        return folder;
    }

    /// <summary>
    /// The live root and the recycled folders of that kind are checked together. For example, with
    /// registered ids [a, b], a under the live root and b inside a recycled folder pass, but b
    /// appearing in both places fails as a duplicate.
    /// </summary>
    private static void RequireExactDefinitionRootMembership(
        LibraryDefinitionFolder root,
        IEnumerable<LibraryDefinitionFolder> recycledRoots,
        IReadOnlyList<Guid> registeredIds,
        string membershipName)
    {
        var all_roots = recycledRoots.Prepend(root).ToArray();
        var containedFolderItems = all_roots
            .SelectMany(static candidate => candidate.GetAllItems())
            .ToArray();
        var items = containedFolderItems
            .Where(static item => item is not LibraryDefinitionFolder)
            .Select(static item => ((Elvoro.Core.Support.Interfaces.BaseProperties.IUnique)item).Id)
            .ToArray();
        var membershipFolders = all_roots
            .SelectMany(static candidate => candidate.GetAllItems()
                .OfType<LibraryDefinitionFolder>()
                .Prepend(candidate))
            .Select(static folder => folder.Id)
            .ToArray();
        // KindOf is applied through a cast, so an item that does not implement
        // ILibraryDefinitionExplore throws InvalidCastException, which Load wraps.
        if (all_roots.Any(candidate => candidate.Kind != root.Kind)
            || containedFolderItems.Any(item => LibraryDefinitionFolder.KindOf(
                (Elvoro.AppDomain.FileExplorer.FolderInterfaces.Instances.ILibraryDefinitionExplore)item) != root.Kind)
            || membershipFolders.Length != membershipFolders.Distinct().Count()
            || items.Length != items.Distinct().Count()
            || !registeredIds.ToHashSet().SetEquals(items))
        {
            throw new SqliteStoreValidationException(
                $"Library definition root membership does not exactly match {membershipName}.");
        }
    }

    /// <summary>
    /// Each trait key reachable from the root must appear once, and the set of those keys must
    /// equal the registry's trait keys.
    /// </summary>
    private static void RequireExactTraitRootMembership(
        Elvoro.AppDomain.Library.Tags.TagManager.TagRegistry registry,
        TraitKeyFolder traitRoot)
    {
        var rootIds = traitRoot.GetAllTraitKeys().Select(static key => key.Id).ToArray();
        var rootIdSet = rootIds.ToHashSet();
        if (rootIdSet.Count != rootIds.Length)
        {
            throw new SqliteStoreValidationException("Library TraitRoot contains duplicate TraitKey membership.");
        }

        if (!registry.TraitKeys.Items.Select(static key => key.Id).ToHashSet().SetEquals(rootIdSet))
        {
            throw new SqliteStoreValidationException(
                "Library TraitRoot membership does not exactly match the TraitKey registry.");
        }
    }

    /// <summary>
    /// Only Available adds an id to the readable set; TransientlyUnreadable keeps the reference,
    /// and DefinitivelyUnavailable drops it from the loaded list.
    /// </summary>
    private enum AssetReadabilityOutcome
    {
        Available = 0,
        TransientlyUnreadable = 1,
        DefinitivelyUnavailable = 2,
    }
}
