#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment
#pragma warning disable CA1869 // Cache and reuse 'JsonSerializerOptions' instances

namespace Elvoro.Viewer.Contracts
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using Elvoro.Viewer.Contracts.Library;
    using Elvoro.Viewer.Contracts.Media;
    using Elvoro.Viewer.Contracts.Review;
    using Elvoro.Viewer.Contracts.Workspace;

    internal partial class ViewerArtifactJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] ViewerTagSceneEntryPropInit(JsonSerializerOptions options)
        {
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry)obj).OwnerTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "OwnerTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry).GetProperty("OwnerTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info1 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry)obj).SceneId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "SceneId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry).GetProperty("SceneId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info2 = new JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info3 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry)obj).SceneIndex,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "SceneIndex",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry).GetProperty("SceneIndex", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            var properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            return properties;
        }

        private void ViewerTagSceneEntrySerializeHandler(Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_ownerTagId, value.OwnerTagId);
            writer.WriteString(PropName_sceneId, value.SceneId);
            writer.WritePropertyName(PropName_kind);
            JsonSerializer.Serialize(writer, value.Kind, ViewerTagSceneEntryKind);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WriteNumber(PropName_sceneIndex, value.SceneIndex);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ViewerTagSceneEntryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "OwnerTagId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "SceneId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Order",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "SceneIndex",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]> ViewerTagSceneEntryArray
        {
            get => _ViewerTagSceneEntryArray ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]));
        }

        private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]> Create_ViewerTagSceneEntryArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTagSceneEntryArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerTagSceneEntryArraySerializeHandler(Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntry element in value)
            {
                ViewerTagSceneEntrySerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind> ViewerTagSceneEntryKind
        {
            get => _ViewerTagSceneEntryKind ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind));
        }

        private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind> Create_ViewerTagSceneEntryKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind>(options, JsonMetadataServices.GetEnumConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagSceneEntryKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation> ViewerTextAnnotation
        {
            get => _ViewerTextAnnotation ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation));
        }

        private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation> Create_ViewerTextAnnotation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation((global::System.Guid?)args[0], (int)args[1], (int)args[2], (global::System.Guid?)args[3]),
                    PropertyMetadataInitializer = _ => ViewerTextAnnotationPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTextAnnotationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.Guid?), typeof(int), typeof(int), typeof(global::System.Guid?) }, null),
                    SerializeHandler = ViewerTextAnnotationSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] ViewerTextAnnotationPropInit(JsonSerializerOptions options)
        {
            var info0 = new JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation)obj).TagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "TagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation).GetProperty("TagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation)obj).Start,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Start",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation).GetProperty("Start", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info2 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation)obj).Length,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "Length",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation).GetProperty("Length", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            var info3 = new JsonPropertyInfoValues<global::System.Guid?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation)obj).NoteId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(JsonNumberHandling?),
                PropertyName = "NoteId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation).GetProperty("NoteId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid?), global::System.Array.Empty<global::System.Type>(), null),
            };

            var properties = new JsonPropertyInfo[4];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            return properties;
        }

        private void ViewerTextAnnotationSerializeHandler(Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_tagId);
            JsonSerializer.Serialize(writer, value.TagId, NullableGuid);
            writer.WriteNumber(PropName_start, value.Start);
            writer.WriteNumber(PropName_length, value.Length);
            writer.WritePropertyName(PropName_noteId);
            JsonSerializer.Serialize(writer, value.NoteId, NullableGuid);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] ViewerTextAnnotationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "TagId",
                ParameterType = typeof(global::System.Guid?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Start",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Length",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "NoteId",
                ParameterType = typeof(global::System.Guid?),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            }
        };

        public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]> ViewerTextAnnotationArray
        {
            get => _ViewerTextAnnotationArray ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]));
        }
    }
}
