namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]> ViewerTagBreadcrumbArray
        {
            get => _ViewerTagBreadcrumbArray ?? (_ViewerTagBreadcrumbArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[])));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]> Create_ViewerTagBreadcrumbArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTagBreadcrumbArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained> ViewerTagContained
        {
            get => _ViewerTagContained ?? (_ViewerTagContained = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained)));
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]> ViewerTagContainedArray
        {
            get => _ViewerTagContainedArray ?? (_ViewerTagContainedArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[])));
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail> ViewerTagDetail
        {
            get => _ViewerTagDetail ?? (_ViewerTagDetail = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)));
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerTagBreadcrumbPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb)obj).OwnerTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OwnerTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb).GetProperty("OwnerTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb)obj).TargetTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb).GetProperty("TargetTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb)obj).IsCurrent,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsCurrent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb).GetProperty("IsCurrent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);
            return properties;
        }

        private void ViewerTagBreadcrumbSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_ownerTagId, value.OwnerTagId);
            writer.WriteString(PropName_targetTagId, value.TargetTagId);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WriteBoolean(PropName_isCurrent, value.IsCurrent);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerTagBreadcrumbCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OwnerTagId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "TargetTagId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Order",
                    ParameterType = typeof(int),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "IsCurrent",
                    ParameterType = typeof(bool),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
            };
        }

        private void ViewerTagBreadcrumbArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagBreadcrumb[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ViewerTagBreadcrumbSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained> Create_ViewerTagContained(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTagContained((global::System.Guid)args[0], (global::System.Guid)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => ViewerTagContainedPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTagContainedCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{typeof(global::System.Guid), typeof(global::System.Guid), typeof(int)}, modifiers: null),
                    SerializeHandler = ViewerTagContainedSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerTagContainedPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagContained)obj).OwnerTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OwnerTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained).GetProperty("OwnerTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagContained)obj).TargetTagId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetTagId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained).GetProperty("TargetTagId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagContained)obj).Order,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagContained).GetProperty("Order", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            return properties;
        }

        private void ViewerTagContainedSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagContained? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_ownerTagId, value.OwnerTagId);
            writer.WriteString(PropName_targetTagId, value.TargetTagId);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerTagContainedCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "OwnerTagId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "TargetTagId",
                    ParameterType = typeof(global::System.Guid),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
                new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
                {
                    Name = "Order",
                    ParameterType = typeof(int),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false,
                },
            };
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]> Create_ViewerTagContainedArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]> collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerTagContainedArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagContained>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerTagContainedArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagContained[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ViewerTagContainedSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail> Create_ViewerTagDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail((global::System.Guid)args[0], (global::System.Guid)args[1], (bool)args[2], (bool)args[3], (global::System.Guid?)args[4], (global::System.Guid?)args[5], (global::System.Guid[])args[6], (string)args[7], (string)args[8], (string)args[9], (bool)args[10], (string)args[11], (string)args[12], (string)args[13]),
                    PropertyMetadataInitializer = _ => ViewerTagDetailPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerTagDetailCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[]{typeof(global::System.Guid), typeof(global::System.Guid), typeof(bool), typeof(bool), typeof(global::System.Guid?), typeof(global::System.Guid?), typeof(global::System.Guid[]), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(string), typeof(string), typeof(string)}, modifiers: null),
                    SerializeHandler = ViewerTagDetailSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
