#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8605 // Unboxing a possibly null value.
#pragma warning disable CS8686 // The result of the expression is always 'false' since a value of this type is never 'null'
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerResponseTargetKeyPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey)obj).TimelineId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TimelineId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey).GetProperty("TimelineId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
        
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey)obj).TargetLevelKey,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetLevelKey",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey).GetProperty("TargetLevelKey", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
        
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey)obj).TargetId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TargetId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey).GetProperty("TargetId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info2);
        
            return properties;
        }
        

        private void ViewerResponseTargetKeySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Review.ViewerResponseTargetKey? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_timelineId, value.TimelineId);
            writer.WriteString(PropName_targetLevelKey, value.TargetLevelKey);
            writer.WriteString(PropName_targetId, value.TargetId);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerResponseTargetKeyCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TimelineId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TargetLevelKey",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "TargetId",
                ParameterType = typeof(global::System.Guid),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind> ViewerReviewAnswerKind => _ViewerReviewAnswerKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind> Create_ViewerReviewAnswerKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewAnswerKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec> ViewerReviewMetricSpec
        {
            get => _ViewerReviewMetricSpec ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec));
        }
        

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec> Create_ViewerReviewMetricSpec(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec((global::System.Guid)args[0], (global::System.String)args[1], (global::System.Double)args[2], (global::System.Double)args[3], (global::System.Boolean)args[4]),
                    PropertyMetadataInitializer = _ => ViewerReviewMetricSpecPropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerReviewMetricSpecCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.Guid), typeof(global::System.String), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Boolean) }, null),
                    SerializeHandler = ViewerReviewMetricSpecSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerReviewMetricSpecPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec)obj).MetricKeyId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MetricKeyId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetProperty("MetricKeyId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
        
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
        
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec)obj).Minimum,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Minimum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetProperty("Minimum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info2);
        
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec)obj).Maximum,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Maximum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetProperty("Maximum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Double>(options, info3);
        
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec),
                Converter = null,
                Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec)obj).Required,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Required",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec).GetProperty("Required", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Boolean>(options, info4);
        
            return properties;
        }
        

        private void ViewerReviewMetricSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_metricKeyId, value.MetricKeyId);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteNumber(PropName_minimum, value.Minimum);
            writer.WriteNumber(PropName_maximum, value.Maximum);
            writer.WriteBoolean(PropName_required, value.Required);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerReviewMetricSpecCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "MetricKeyId",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Minimum",
                ParameterType = typeof(global::System.Double),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Maximum",
                ParameterType = typeof(global::System.Double),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Required",
                ParameterType = typeof(global::System.Boolean),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]> ViewerReviewMetricSpecArray => _ViewerReviewMetricSpecArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]> Create_ViewerReviewMetricSpecArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]> jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerReviewMetricSpecArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ViewerReviewMetricSpecArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            for (int i = 0; i < value.Length; i++)
            {
                ViewerReviewMetricSpecSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind> ViewerReviewQuestionScopeKind => _ViewerReviewQuestionScopeKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind> Create_ViewerReviewQuestionScopeKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionScopeKind>(options));
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec> ViewerReviewQuestionSpec
        {
            get => _ViewerReviewQuestionSpec ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec));
        }
    }
}
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional
