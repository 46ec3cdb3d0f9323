/*
 * Supplies System.Text.Json metadata for LibraryViewerSnapshot, so the snapshot can be serialized
 * and deserialized through this context. The public property asks Options for the type's metadata
 * once and caches the result in _LibraryViewerSnapshot. Create_LibraryViewerSnapshot builds that
 * metadata for a given options instance. If the options register a custom converter for the type,
 * it uses that converter. Otherwise it describes the type as an object built through its
 * sixteen-argument constructor, with property and constructor-parameter initializers and a direct
 * serialize handler.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Nodes;
using Elvoro.Viewer.Contracts;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : JsonSerializerContext
    {
        /// <remarks>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot"/>.
        /// <para>
        /// You can use the <see cref="JsonTypeInfo"/> returned by this property with <see cref="JsonSerializer.Serialize{TValue}(TValue, JsonTypeInfo{TValue})" />
        /// and <see cref="JsonSerializer.Deserialize{TValue}(string, JsonTypeInfo{TValue})" />.
        /// </para>
        /// </remarks>
        public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot> LibraryViewerSnapshot => _LibraryViewerSnapshot ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot));

        /// <summary>
        /// Both branches below return an info stamped with this context as its originating
        /// resolver, whether it wraps a runtime converter or describes the object shape.
        /// </summary>
        private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot> Create_LibraryViewerSnapshot(JsonSerializerOptions options)
        {
            // When the options carry a converter for LibraryViewerSnapshot, this yields an info
            // built around that converter. The object description below is then skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot>
                {
                    // No parameterless creator is given, so instances are only built through the
                    // parameterized constructor. The args slots 0 to 15 are cast positionally to
                    // the constructor's parameter types, fifteen arrays and then a nullable Guid.
                    // They must stay in the same order as the parameters listed in
                    // ConstructorAttributeProviderFactory and produced by
                    // LibraryViewerSnapshotCtorParamInit, or the casts would fail.
                    // PropertyMetadataInitializer captures options, so property metadata is
                    // resolved against the same options this info is created for. The attribute
                    // provider looks the constructor up by its exact parameter type list,
                    // including non-public instance constructors.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot(
                        (global::Elvoro.Viewer.Contracts.Library.ViewerLibraryCategory[])args[0],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerLibraryNode[])args[1],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerLibraryTagType[])args[2],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[])args[3],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[])args[4],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[])args[5],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagReference[])args[6],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[])args[7],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[])args[8],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[])args[9],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneBeat[])args[10],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerBackgroundNoteBody[])args[11],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerMarkerIcon[])args[12],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTraitKeyFolderNode[])args[13],
                        (global::Elvoro.Viewer.Contracts.Library.ViewerTraitKeyFolder[])args[14],
                        (global::System.Nullable<global::System.Guid>)args[15]),
                    PropertyMetadataInitializer = _ => LibraryViewerSnapshotPropInit(options),
                    ConstructorParameterMetadataInitializer = LibraryViewerSnapshotCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, [typeof(global::Elvoro.Viewer.Contracts.Library.ViewerLibraryCategory[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerLibraryNode[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerLibraryTagType[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagReference[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneBeat[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerBackgroundNoteBody[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerMarkerIcon[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTraitKeyFolderNode[]), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTraitKeyFolder[]), typeof(global::System.Nullable<global::System.Guid>)], null),
                    SerializeHandler = LibraryViewerSnapshotSerializeHandler
                };

                // Combines the creators, initializers and serialize handler with options into the
                // typed metadata object used by the serializer.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.LibraryViewerSnapshot>(options, objectInfo);
                // No number-handling setting is declared on LibraryViewerSnapshot itself, so none
                // is applied at the type level here.
                jsonTypeInfo.NumberHandling = default;
            }
            // Set after the if, so the converter-based info also records this context as the
            // resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
