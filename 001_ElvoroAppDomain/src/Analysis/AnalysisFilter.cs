using Elvoro.AppDomain.Library.Tags;
using Elvoro.Core.Ids;

namespace Elvoro.AppDomain.Analysis;

/// <summary>
/// Which scenes and tags an analysis looks at, and along which axis the scenes are ordered. Two
/// filters are equal when they select the same things, so caches can key on a filter; the sets are
/// compared by content. Callers copy a filter with <c>with</c> or adjust a fresh one.
/// </summary>
public sealed record AnalysisFilter
{
    /// <param name="onScreenOnly">Leave off-screen scenes out.</param>
    /// <param name="restrictToType">Count only tags of this type, or every type when null.</param>
    /// <param name="charactersOnly">Count only character tags.</param>
    /// <param name="minFrequency">The fewest appearances a tag needs to be shown.</param>
    /// <param name="sceneIds">The only scenes to include, or null for no restriction.</param>
    /// <param name="folderIds">Story-position folders the scenes must sit under, or null/empty for all.</param>
    /// <param name="axis">The axis the scenes are ordered along.</param>
    /// <param name="chronologyPositions">Each scene's place on the chronology axis.</param>
    /// <param name="pathIncludedFocusIds">The focuses of the chosen timeline path, or null for none chosen.</param>
    public AnalysisFilter(
        bool onScreenOnly,
        TagType? restrictToType,
        bool charactersOnly,
        int minFrequency,
        IReadOnlySet<SceneId>? sceneIds = null,
        IReadOnlySet<Guid>? folderIds = null,
        SceneAxis axis = SceneAxis.Discourse,
        IReadOnlyDictionary<SceneId, int>? chronologyPositions = null,
        IReadOnlySet<Guid>? pathIncludedFocusIds = null)
    {
        OnScreenOnly = onScreenOnly;
        RestrictToType = restrictToType;
        CharactersOnly = charactersOnly;
        MinFrequency = minFrequency;
        RequiredSceneDataIds = sceneIds;
        FolderIds = folderIds;
        Axis = axis;
        ChronologyPositions = chronologyPositions;
        IncludedFocusIds = pathIncludedFocusIds;
    }

    /// <summary>
    /// A new filter that selects everything on the discourse axis. Each read returns a fresh
    /// instance, so a caller may change it without touching anyone else's.
    /// </summary>
    public static AnalysisFilter Unfiltered => new(false, null, false, 1);

    public bool OnScreenOnly { get; set; }

    public TagType? RestrictToType { get; set; }

    public bool CharactersOnly { get; set; }

    public int MinFrequency { get; set; }

    /// <summary>The only scenes to include, or null when the scene set is not restricted.</summary>
    public IReadOnlySet<SceneId>? RequiredSceneDataIds { get; set; }

    /// <summary>Story-position folders the scenes must sit under; null or empty means every folder.</summary>
    public IReadOnlySet<Guid>? FolderIds { get; set; }

    public SceneAxis Axis { get; set; }

    /// <summary>Each scene's place on the chronology axis; read when <see cref="Axis"/> is chronology.</summary>
    public IReadOnlyDictionary<SceneId, int>? ChronologyPositions { get; set; }

    /// <summary>The focuses of the chosen timeline path, or null when no path is chosen.</summary>
    public IReadOnlySet<Guid>? IncludedFocusIds { get; set; }

    /// <summary>Whether the filter narrows the scene set: by scenes, folders or a timeline path.</summary>
    public bool IsScoped =>
        RequiredSceneDataIds is not null
        || FolderIds is { Count: > 0 }
        || IncludedFocusIds is { Count: > 0 };

    public bool Equals(AnalysisFilter? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return OnScreenOnly == other.OnScreenOnly
               && Equals(RestrictToType?.Id, other.RestrictToType?.Id)
               && CharactersOnly == other.CharactersOnly
               && MinFrequency == other.MinFrequency
               && Axis == other.Axis
               && SetEquals(RequiredSceneDataIds, other.RequiredSceneDataIds)
               && SetEquals(FolderIds, other.FolderIds)
               && SetEquals(IncludedFocusIds, other.IncludedFocusIds)
               && MapEquals(ChronologyPositions, other.ChronologyPositions);
    }

    /// <summary>Hashes the plain values and set sizes only; contents are left to Equals.</summary>
    public override int GetHashCode() => HashCode.Combine(
        OnScreenOnly,
        RestrictToType?.Id,
        CharactersOnly,
        MinFrequency,
        Axis,
        RequiredSceneDataIds?.Count,
        FolderIds?.Count,
        IncludedFocusIds?.Count);

    private static bool SetEquals<T>(IReadOnlySet<T>? left, IReadOnlySet<T>? right)
    {
        if (left is null || right is null) return left is null && right is null;
        return left.Count == right.Count && left.SetEquals(right);
    }

    private static bool MapEquals(IReadOnlyDictionary<SceneId, int>? left, IReadOnlyDictionary<SceneId, int>? right)
    {
        if (left is null || right is null) return left is null && right is null;
        return left.Count == right.Count
               && left.All(entry => right.TryGetValue(entry.Key, out int value) && value == entry.Value);
    }
}
