/*
 * Turns each kind of package entry into UTF-8 JSON bytes and back, with one public pair of methods
 * per entry type. Every public method passes its value and the matching generated type info to
 * Serialize or Deserialize, so all encoding rules come from the context and all read failures are
 * handled in Deserialize. The string each reader passes is used only to name the entry in the
 * exception message.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts;

/// <summary>
/// Writes and reads the package's JSON entries through <see cref="ViewerArtifactJsonContext"/>, so
/// every entry is compact UTF-8 with camel-case names. Reading throws InvalidDataException for
/// malformed JSON, a JSON null, or a missing required member.
/// </summary>
public static class ViewerArtifactJson
{
    public static byte[] SerializeManifest(ViewerArtifactManifest manifest) =>
        Serialize(manifest, ViewerArtifactJsonContext.Default.ViewerArtifactManifest);

    public static byte[] SerializeSceneDetails(IReadOnlyList<ViewerSceneDetail> sceneDetails)
    {
        ArgumentNullException.ThrowIfNull(sceneDetails);
        // The context has type info for ViewerSceneDetail[] only, so the read-only list is copied
        // into an array first; the bytes are a JSON array and DeserializeSceneDetails reads them
        // back as an array.
        return Serialize(sceneDetails.ToArray(), ViewerArtifactJsonContext.Default.ViewerSceneDetailArray);
    }

    public static byte[] SerializeWorkspace(WorkspaceViewerSnapshot snapshot) =>
        Serialize(snapshot, ViewerArtifactJsonContext.Default.WorkspaceViewerSnapshot);

    public static byte[] SerializeLibrary(LibraryViewerSnapshot snapshot) =>
        Serialize(snapshot, ViewerArtifactJsonContext.Default.LibraryViewerSnapshot);

    public static byte[] SerializeSceneReadSnapshot(ViewerSceneReadSnapshot snapshot) =>
        Serialize(snapshot, ViewerArtifactJsonContext.Default.ViewerSceneReadSnapshot);

    public static byte[] SerializeAssets(ViewerAssetInventory inventory) =>
        Serialize(inventory, ViewerArtifactJsonContext.Default.ViewerAssetInventory);

    public static byte[] SerializeReviewSpec(ViewerReviewSpec spec) =>
        Serialize(spec, ViewerArtifactJsonContext.Default.ViewerReviewSpec);

    public static byte[] SerializeResponseSet(ViewerResponseSet responseSet) =>
        Serialize(responseSet, ViewerArtifactJsonContext.Default.ViewerResponseSet);

    public static ViewerArtifactManifest DeserializeManifest(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerArtifactManifest, "manifest");

    /// <summary>
    /// An empty JSON array yields zero details and is accepted; only a JSON null or invalid text is
    /// rejected.
    /// </summary>
    public static ViewerSceneDetail[] DeserializeSceneDetails(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerSceneDetailArray, "scene-detail");

    public static WorkspaceViewerSnapshot DeserializeWorkspace(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.WorkspaceViewerSnapshot, "Workspace");

    public static LibraryViewerSnapshot DeserializeLibrary(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.LibraryViewerSnapshot, "Library");

    public static ViewerSceneReadSnapshot DeserializeSceneReadSnapshot(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerSceneReadSnapshot, "documents");

    public static ViewerAssetInventory DeserializeAssets(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerAssetInventory, "media inventory");

    public static ViewerReviewSpec DeserializeReviewSpec(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerReviewSpec, "review specification");

    public static ViewerResponseSet DeserializeResponseSet(ReadOnlySpan<byte> utf8Json) =>
        Deserialize(utf8Json, ViewerArtifactJsonContext.Default.ViewerResponseSet, "response set");

    private static byte[] Serialize<T>(T value, JsonTypeInfo<T> typeInfo)
    {
        // A null value is refused here; otherwise it would be written as the JSON literal null,
        // which Deserialize rejects when the entry is read back.
        ArgumentNullException.ThrowIfNull(value);
        return JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);
    }

    private static T Deserialize<T>(ReadOnlySpan<byte> utf8Json, JsonTypeInfo<T> typeInfo, string section)
        where T : class
    {
        // The null check throws InvalidDataException inside the try, but neither catch matches
        // that type, so it leaves unwrapped with the "is empty" message.
        try
        {
            // A JSON null deserializes to null; it is as invalid as a malformed entry.
            return JsonSerializer.Deserialize(utf8Json, typeInfo)
                   ?? throw new InvalidDataException($"Viewer {section} JSON is empty.");
        }
        catch (JsonException exception)
        {
            // Malformed text and a missing required member both surface as JsonException; the
            // original is kept as the inner exception.
            throw new InvalidDataException($"Viewer {section} JSON is invalid.", exception);
        }
        catch (NotSupportedException exception)
        {
            // A NotSupportedException from the serializer gets the same message, so callers handle
            // only InvalidDataException.
            throw new InvalidDataException($"Viewer {section} JSON is invalid.", exception);
        }
    }
}
