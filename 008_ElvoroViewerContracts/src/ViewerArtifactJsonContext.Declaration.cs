using System.Text.Json.Serialization;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, RespectRequiredConstructorParameters = true,
    Converters = [typeof(ViewerReaderReactionJsonConverter)])]
[JsonSerializable(typeof(ViewerArtifactManifest))]
[JsonSerializable(typeof(ViewerSceneDetail[]))]
[JsonSerializable(typeof(WorkspaceViewerSnapshot))]
[JsonSerializable(typeof(LibraryViewerSnapshot))]
[JsonSerializable(typeof(ViewerSceneReadSnapshot))]
[JsonSerializable(typeof(ViewerAssetInventory))]
[JsonSerializable(typeof(ViewerReviewSpec))]
[JsonSerializable(typeof(ViewerResponseSet))]
internal partial class ViewerArtifactJsonContext : JsonSerializerContext
{
}
