#pragma warning disable CS0618 // Suppress warnings about [Obsolete] member usage in generated code.

namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerTagArticleBlockPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).OwnerTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OwnerTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("OwnerTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Kind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Text,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Text",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Text", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Depth,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Depth",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Depth", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerFormatRun[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Runs,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Runs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Runs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Elvoro.Viewer.Contracts.Library.ViewerFormatRun[]), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).Annotations,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Annotations",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("Annotations", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock)obj).ImageAssetIds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ImageAssetIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock).GetProperty("ImageAssetIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid[]), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            return properties;
        }

        private void ViewerTagArticleBlockSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_ownerTagId, value.OwnerTagId);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, ViewerTagArticleBlockKind);
            writer.WriteString(PropName_text, value.Text);
            writer.WriteNumber(PropName_depth, value.Depth);
            writer.WritePropertyName(PropName_runs);
            ViewerFormatRunArraySerializeHandler(writer, value.Runs);
            writer.WritePropertyName(PropName_annotations);
            ViewerTextAnnotationArraySerializeHandler(writer, value.Annotations);
            writer.WritePropertyName(PropName_imageAssetIds);
            GuidArraySerializeHandler(writer, value.ImageAssetIds);


            writer.WriteEndObject();

        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerTagArticleBlockCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "OwnerTagId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Order",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Kind",
                ParameterType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Text",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Depth",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Runs",
                ParameterType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerFormatRun[]),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Annotations",
                ParameterType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTextAnnotation[]),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ImageAssetIds",
                ParameterType = typeof(global::System.Guid[]),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]> ViewerTagArticleBlockArray
        {
            get => _ViewerTagArticleBlockArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]> Create_ViewerTagArticleBlockArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]>(options, out jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTagArticleBlockArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerTagArticleBlockArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlock[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ViewerTagArticleBlockSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind> ViewerTagArticleBlockKind
        {
            get => _ViewerTagArticleBlockKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind> Create_ViewerTagArticleBlockKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind>(options, out jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagArticleBlockKind>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb> ViewerTagBreadcrumb
        {
            get => _ViewerTagBreadcrumb ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb> Create_ViewerTagBreadcrumb(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb> jsonTypeInfo;
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb>(options, out jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb((global::System.Guid)args[0], (global::System.Guid)args[1], (int)args[2], (bool)args[3]),
                    PropertyMetadataInitializer = _ => ViewerTagBreadcrumbPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTagBreadcrumbCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(global::System.Guid), typeof(global::System.Guid), typeof(int), typeof(bool), }, modifiers: null),
                    SerializeHandler = ViewerTagBreadcrumbSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618
