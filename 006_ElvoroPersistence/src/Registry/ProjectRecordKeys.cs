/*
 * Builds the string keys that identify project records: fixed manifest keys, plus keys formed from
 * a prefix or record kind and an identifier. Both builder methods reject an empty identifier, so a
 * key never carries an empty id.
 */
using Elvoro.Core.Ids;

namespace Elvoro.Persistence.Registry;

/// <summary>
/// Project-scoped record keys. Manifest keys are stable and
/// serializer-independent; entity keys combine a serializer record kind with
/// that aggregate's stable identifier.
/// </summary>
public static class ProjectRecordKeys
{
    public const string ProjectRootManifest = "manifest:project-root";
    public const string LibraryManifest = "manifest:library";
    public const string WorkspaceManifest = "manifest:workspace";
    public const string CorkboardManifest = "manifest:corkboard";
    public const string MapManifest = "manifest:map";
    public const string LibraryRecycleBinManifest = "manifest:recycle-bin.library";
    public const string UsageHistoryManifest = "manifest:usage-history";
    public const string BetaFeedbackManifest = "manifest:beta-feedback";

    /// <summary>
    /// AssetId.None is rejected; any other id becomes "asset:file:" followed by its Value in "D"
    /// format.
    /// </summary>
    public static string AssetFile(AssetId assetId) =>
        assetId == AssetId.None
            ? throw new ArgumentException("Asset id must not be empty.", nameof(assetId))
            : $"asset:file:{assetId.Value:D}";

    /// <summary>
    /// Produces "kind:guid" with the GUID in hyphenated "D" form; a blank kind or Guid.Empty
    /// throws.
    /// </summary>
    public static string Entity(string recordKind, Guid entityId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordKind);
        return entityId == Guid.Empty
            ? throw new ArgumentException("Entity id must not be empty.", nameof(entityId))
            : $"{recordKind}:{entityId:D}";
    }
}
