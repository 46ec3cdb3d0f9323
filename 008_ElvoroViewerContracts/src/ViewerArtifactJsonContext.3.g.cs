#pragma warning disable CS9113
#nullable enable

namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]> Create_ViewerTagDetailArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = this.ViewerTagDetailArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ViewerTagDetailArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                this.ViewerTagDetailSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship> ViewerTagInitialRelationship
        {
            get => _ViewerTagInitialRelationship ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship> Create_ViewerTagInitialRelationship(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship((global::System.Guid)args[0], (global::System.Guid)args[1], (int)args[2], (int)args[3]),
                    PropertyMetadataInitializer = _ => ViewerTagInitialRelationshipPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTagInitialRelationshipCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(global::System.Guid), typeof(global::System.Guid), typeof(int), typeof(int)}, modifiers: null),
                    SerializeHandler = this.ViewerTagInitialRelationshipSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerTagInitialRelationshipPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship),
                Converter = default,
                Getter = static (obj) => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship)obj).OwnerTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OwnerTagId",
                JsonPropertyName = default,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship).GetProperty("OwnerTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship),
                Converter = default,
                Getter = static (obj) => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship)obj).TargetTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TargetTagId",
                JsonPropertyName = default,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship).GetProperty("TargetTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship),
                Converter = default,
                Getter = static (obj) => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship)obj).Score,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Score",
                JsonPropertyName = default,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship).GetProperty("Score", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship),
                Converter = default,
                Getter = static (obj) => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Order",
                JsonPropertyName = default,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void ViewerTagInitialRelationshipSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WritePropertyName(PropName_ownerTagId);
            writer.WriteStringValue(value.OwnerTagId);
            writer.WritePropertyName(PropName_targetTagId);
            writer.WriteStringValue(value.TargetTagId);
            writer.WritePropertyName(PropName_score);
            writer.WriteNumberValue(value.Score);
            writer.WritePropertyName(PropName_order);
            writer.WriteNumberValue(value.Order);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerTagInitialRelationshipCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "OwnerTagId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "TargetTagId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Score",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new()
            {
                Name = "Order",
                ParameterType = typeof(int),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]> ViewerTagInitialRelationshipArray
        {
            get => _ViewerTagInitialRelationshipArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]> Create_ViewerTagInitialRelationshipArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = this.ViewerTagInitialRelationshipArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private void ViewerTagInitialRelationshipArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagInitialRelationship[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                this.ViewerTagInitialRelationshipSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference> ViewerTagReference
        {
            get => _ViewerTagReference ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagReference));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference> Create_ViewerTagReference(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTagReference((global::System.Guid)args[0], (global::System.Guid)args[1], (global::Elvoro.Viewer.Contracts.Library.ViewerTagReferenceKind)args[2], (string)args[3], (int)args[4], (int)args[5], (global::System.Guid)args[6]),
                    PropertyMetadataInitializer = _ => ViewerTagReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTagReferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagReference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] {typeof(global::System.Guid), typeof(global::System.Guid), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagReferenceKind), typeof(string), typeof(int), typeof(int), typeof(global::System.Guid)}, modifiers: null),
                    SerializeHandler = this.ViewerTagReferenceSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagReference>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS9113
#nullable disable
