/*
 * Maps domain types and record kinds to their entity serializers. The private constructor sorts
 * the serializers by Layer and builds one dictionary keyed by domain type and one keyed by record
 * kind, so callers can resolve a serializer either when saving a domain object or when reading a
 * stored record. CreateDefault supplies the fixed serializer list. Both lookup methods throw
 * KeyNotFoundException for an unregistered key rather than returning null.
 */
using Elvoro.Persistence.Serializers.Background;
using Elvoro.Persistence.Serializers.Beats;
using Elvoro.Persistence.Serializers.Corkboard;
using Elvoro.Persistence.Serializers.Library;
using Elvoro.Persistence.Serializers.Library.Definitions;
using Elvoro.Persistence.Serializers.Library.Graph;
using Elvoro.Persistence.Serializers.Library.Tags;
using Elvoro.Persistence.Serializers.Library.Traits;
using Elvoro.Persistence.Serializers.Map;
using Elvoro.Persistence.Serializers.Metrics;
using Elvoro.Persistence.Serializers.Outcomes;
using Elvoro.Persistence.Serializers.Project;
using Elvoro.Persistence.Serializers.Scenes;
using Elvoro.Persistence.Serializers.Workspace;

namespace Elvoro.Persistence.Registry;

/// <summary>The complete static domain-type/record-kind dispatch table.</summary>
public sealed class SerializerRegistry
{
    private readonly Dictionary<Type, IEntitySerializer> _byDomainType;
    private readonly Dictionary<string, IEntitySerializer> _byRecordKind;
    private readonly List<IEntitySerializer> _serializers;

    private SerializerRegistry(IEnumerable<IEntitySerializer> serializers)
    {
        // OrderBy is a stable sort, so serializers that share a Layer keep the order in which they
        // were passed in.
        _serializers = [.. serializers.OrderBy(s => s.Layer)];
        // ToDictionary throws on a duplicate key, so two serializers with the same domain type or
        // record kind make construction fail.
        _byDomainType = _serializers.ToDictionary(s => s.DomainType);
        // Ordinal comparison makes record-kind lookup case-sensitive and independent of culture.
        _byRecordKind = _serializers.ToDictionary(s => s.RecordKind, StringComparer.Ordinal);
    }

    /// <summary>
    /// Exposes the serializers in the Layer order set by the constructor, not in registration
    /// order.
    /// </summary>
    public IReadOnlyList<IEntitySerializer> AllSerializers => _serializers;

    /// <summary>
    /// The lookup matches the exact Type only; a subclass does not resolve to its base type's
    /// serializer.
    /// </summary>
    internal IEntitySerializer SerializerFor(Type domainType)
    {
        ArgumentNullException.ThrowIfNull(domainType);
        return _byDomainType.TryGetValue(domainType, out var serializer)
            ? serializer
            : throw new KeyNotFoundException($"No persistence serializer is registered for domain type '{domainType.Name}'.");
    }

    public IEntitySerializer SerializerForRecordKind(string recordKind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordKind);
        return _byRecordKind.TryGetValue(recordKind, out var serializer)
            ? serializer
            : throw new KeyNotFoundException($"No persistence serializer is registered for record kind '{recordKind}'.");
    }

    /// <summary>
    /// Each call creates new serializer instances. Only ImageAssetSerializer receives projectRoot,
    /// and list order matters only as a tie-breaker within a Layer.
    /// </summary>
    public static SerializerRegistry CreateDefault(string? projectRoot = null) => new(
    [
        new ImageAssetSerializer(projectRoot),
        new AssetFolderSerializer(),
        new LibraryDefinitionFolderSerializer(),
        new TraitKeySerializer(),
        new TraitFilterPresetSerializer(),
        new MetricKeySerializer(),
        new MarkerSerializer(),
        new OutcomeSerializer(),
        new TraitKeyFolderSerializer(),
        new TraitSerializer(),
        new TraitFolderSerializer(),
        new TagTypeSerializer(),
        new CharacterTagSerializer(),
        new LocationTagSerializer(),
        new CustomTagSerializer(),
        new TagFolderSerializer(),
        new BackgroundNoteFolderSerializer(),
        new BackgroundNoteSerializer(),
        new SceneFolderSerializer(),
        new BeatDataSerializer(),
        new SceneDataSerializer(),
        new SceneSerializer(),
        new PotentialSceneSerializer(),
        new WorkspaceSceneSerializer(),
        new RecycledPlacementSerializer(),
        new FocusSerializer(),
        new FocusConnectSerializer(),
        new TimelineEntrySerializer(),
        new LaneSerializer(),
        new TimestampSerializer(),
        new SnippetSerializer(),
        new MapImageSerializer(),
        new LocationPointSerializer()
    ]);
}
