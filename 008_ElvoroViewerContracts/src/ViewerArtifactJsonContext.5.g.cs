using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
using Elvoro.Viewer.Contracts.Workspace;

namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<ViewerTextAnnotation[]> Create_ViewerTextAnnotationArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerTextAnnotation[]>(options, out JsonTypeInfo<ViewerTextAnnotation[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<ViewerTextAnnotation[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTextAnnotationArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerTextAnnotationArraySerializeHandler(Utf8JsonWriter writer, ViewerTextAnnotation[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                ViewerTextAnnotationSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public JsonTypeInfo<ViewerThreadRole> ViewerThreadRole => _ViewerThreadRole ??= (JsonTypeInfo<ViewerThreadRole>)Options.GetTypeInfo(typeof(ViewerThreadRole));

        private JsonTypeInfo<ViewerThreadRole> Create_ViewerThreadRole(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerThreadRole>(options, out JsonTypeInfo<ViewerThreadRole> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<ViewerThreadRole>(options, JsonMetadataServices.GetEnumConverter<ViewerThreadRole>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<ViewerThreadRole?> NullableViewerThreadRole => _NullableViewerThreadRole ??= (JsonTypeInfo<ViewerThreadRole?>)Options.GetTypeInfo(typeof(ViewerThreadRole?));

        private JsonTypeInfo<ViewerThreadRole?> Create_NullableViewerThreadRole(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerThreadRole?>(options, out JsonTypeInfo<ViewerThreadRole?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<ViewerThreadRole>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<ViewerThreadRole?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<ViewerTraitKeyFolder> ViewerTraitKeyFolder => _ViewerTraitKeyFolder ??= (JsonTypeInfo<ViewerTraitKeyFolder>)Options.GetTypeInfo(typeof(ViewerTraitKeyFolder));

        private JsonTypeInfo<ViewerTraitKeyFolder> Create_ViewerTraitKeyFolder(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerTraitKeyFolder>(options, out JsonTypeInfo<ViewerTraitKeyFolder> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ViewerTraitKeyFolder>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ViewerTraitKeyFolder((global::System.Guid)args[0], (global::System.Guid?)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => ViewerTraitKeyFolderPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTraitKeyFolderCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ViewerTraitKeyFolder).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.Guid?), typeof(int) }, null),
                    SerializeHandler = ViewerTraitKeyFolderSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ViewerTraitKeyFolder>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ViewerTraitKeyFolderPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerTraitKeyFolder),
                Converter = null,
                Getter = static obj => ((ViewerTraitKeyFolder)obj).TraitKeyId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TraitKeyId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerTraitKeyFolder).GetProperty("TraitKeyId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerTraitKeyFolder),
                Converter = null,
                Getter = static obj => ((ViewerTraitKeyFolder)obj).FolderId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FolderId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerTraitKeyFolder).GetProperty("FolderId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid?>(options, info1);

            var info2 = new System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerTraitKeyFolder),
                Converter = null,
                Getter = static obj => ((ViewerTraitKeyFolder)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerTraitKeyFolder).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            return properties;
        }

        private void ViewerTraitKeyFolderSerializeHandler(Utf8JsonWriter writer, ViewerTraitKeyFolder? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_traitKeyId, value.TraitKeyId);
            writer.WritePropertyName(PropName_folderId);
            JsonSerializer.Serialize(writer, value.FolderId, NullableGuid);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ViewerTraitKeyFolderCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "TraitKeyId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "FolderId",
                ParameterType = typeof(global::System.Guid?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Order",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        public JsonTypeInfo<ViewerTraitKeyFolder[]> ViewerTraitKeyFolderArray => _ViewerTraitKeyFolderArray ??= (JsonTypeInfo<ViewerTraitKeyFolder[]>)Options.GetTypeInfo(typeof(ViewerTraitKeyFolder[]));

        private JsonTypeInfo<ViewerTraitKeyFolder[]> Create_ViewerTraitKeyFolderArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerTraitKeyFolder[]>(options, out JsonTypeInfo<ViewerTraitKeyFolder[]> jsonTypeInfo))
            {
                var collectionInfo = new JsonCollectionInfoValues<ViewerTraitKeyFolder[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTraitKeyFolderArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerTraitKeyFolderArraySerializeHandler(Utf8JsonWriter writer, ViewerTraitKeyFolder[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                ViewerTraitKeyFolderSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public JsonTypeInfo<ViewerTraitKeyFolderNode> ViewerTraitKeyFolderNode => _ViewerTraitKeyFolderNode ??= (JsonTypeInfo<ViewerTraitKeyFolderNode>)Options.GetTypeInfo(typeof(ViewerTraitKeyFolderNode));

        private JsonTypeInfo<ViewerTraitKeyFolderNode> Create_ViewerTraitKeyFolderNode(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerTraitKeyFolderNode>(options, out JsonTypeInfo<ViewerTraitKeyFolderNode> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ViewerTraitKeyFolderNode>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ViewerTraitKeyFolderNode((global::System.Guid)args[0], (string)args[1], (global::System.Guid?)args[2], (int)args[3]),
                    PropertyMetadataInitializer = _ => ViewerTraitKeyFolderNodePropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTraitKeyFolderNodeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ViewerTraitKeyFolderNode).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] { typeof(global::System.Guid), typeof(string), typeof(global::System.Guid?), typeof(int) }, null),
                    SerializeHandler = ViewerTraitKeyFolderNodeSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<ViewerTraitKeyFolderNode>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
