/*
 * Supplies System.Text.Json metadata and direct writers for library category records, arrays of
 * them, and library nodes, as part of a JsonSerializerContext. Property descriptors expose each
 * member through a getter, while constructor parameter descriptors list the positional arguments
 * used to rebuild these records when reading. The serialize handlers write JSON straight to a
 * Utf8JsonWriter, and the array handler passes each element to the category handler. Public
 * type-info properties are cached in backing fields after the first lookup through
 * Options.GetTypeInfo, and each Create_ method marks its result with this context as the
 * originating resolver.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Elvoro.Viewer.Contracts.Library;
using Elvoro.Viewer.Contracts.Media;
using Elvoro.Viewer.Contracts.Review;
#nullable disable annotations
namespace Elvoro.Viewer.Contracts
{
    internal partial class ViewerArtifactJsonContext : JsonSerializerContext
    {
        /// <summary>
        /// Builds the five property descriptors for ViewerLibraryCategory: CategoryId, Name,
        /// ShortName, Icon and Order. Each getter casts the boxed instance back to
        /// ViewerLibraryCategory. Each setter throws InvalidOperationException, so reading JSON
        /// cannot assign these members afterwards and must go through the constructor described by
        /// ViewerLibraryCategoryCtorParamInit.
        /// </summary>
        private static JsonPropertyInfo[] ViewerLibraryCategoryPropInit(JsonSerializerOptions options)
        {
            // The length of 5 must match the number of descriptor blocks below, because each slot
            // from 0 to 4 is filled exactly once.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            // A null Converter and a null NumberHandling mean the options-level defaults apply.
            // JsonPropertyName is null, so the JSON name comes from PropertyName after any naming
            // policy in the options. AttributeProviderFactory reflects over the property only when
            // attribute data is requested.
            var info0 = new JsonPropertyInfoValues<Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerLibraryCategory),
                Converter = null,
                Getter = static obj => ((ViewerLibraryCategory)obj).CategoryId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CategoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerLibraryCategory).GetProperty("CategoryId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(Guid), Array.Empty<Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerLibraryCategory),
                Converter = null,
                Getter = static obj => ((ViewerLibraryCategory)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerLibraryCategory).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            // Marks Name as non-nullable for both getting and setting, so options that enforce
            // nullable annotations reject a null Name in either direction.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerLibraryCategory),
                Converter = null,
                Getter = static obj => ((ViewerLibraryCategory)obj).ShortName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShortName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerLibraryCategory).GetProperty("ShortName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // ShortName gets the same non-nullable marking as Name.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerLibraryCategory),
                Converter = null,
                Getter = static obj => ((ViewerLibraryCategory)obj).Icon,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Icon",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerLibraryCategory).GetProperty("Icon", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Icon gets the same non-nullable marking, which makes all three string members strict
            // when annotations are enforced.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(ViewerLibraryCategory),
                Converter = null,
                Getter = static obj => ((ViewerLibraryCategory)obj).Order,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Order",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(ViewerLibraryCategory).GetProperty("Order", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), Array.Empty<Type>(), null)
            };
            // Order is an int with no NumberHandling override, so it is written and read as a
            // plain JSON number such as 3, not as the string "3".
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            return properties;
        }

        /// <summary>
        /// Direct writer for a single category. A null reference becomes the JSON literal null. Any
        /// other value becomes an object with five members in fixed order, named by the pre-encoded
        /// PropName_ values. The Guid is written as a string in the standard hyphenated
        /// 36-character form.
        /// </summary>
        private void ViewerLibraryCategorySerializeHandler(Utf8JsonWriter writer, ViewerLibraryCategory value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteString(PropName_categoryId, value.CategoryId);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_shortName, value.ShortName);
            writer.WriteString(PropName_icon, value.Icon);
            writer.WriteNumber(PropName_order, value.Order);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the five constructor parameters. Each Position must match the argument order
        /// of the ViewerLibraryCategory constructor, and each Name is matched against incoming JSON
        /// members. None has a default value, so unless the options require constructor parameters,
        /// an absent member arrives as default(T): Guid.Empty, null or 0.
        /// </summary>
        private static JsonParameterInfoValues[] ViewerLibraryCategoryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "CategoryId",
                ParameterType = typeof(Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ShortName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Icon",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Order",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        /// <summary>
        /// The type info is resolved through Options on first access and then cached in the backing
        /// field. Options.GetTypeInfo reaches Create_ViewerLibraryCategoryArray through this
        /// context.
        /// </summary>
        public JsonTypeInfo<ViewerLibraryCategory[]> ViewerLibraryCategoryArray => _ViewerLibraryCategoryArray ??= (JsonTypeInfo<ViewerLibraryCategory[]>)Options.GetTypeInfo(typeof(ViewerLibraryCategory[]));
        private JsonTypeInfo<ViewerLibraryCategory[]> Create_ViewerLibraryCategoryArray(JsonSerializerOptions options)
        {
            // A converter for the array type registered in the options at runtime takes
            // precedence, in which case the direct array writer below is not used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerLibraryCategory[]>(options, out JsonTypeInfo<ViewerLibraryCategory[]> jsonTypeInfo))
            {
                // ObjectCreator stays null because the array metadata builds the array itself when
                // reading.
                var objectInfo = new JsonCollectionInfoValues<ViewerLibraryCategory[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = ViewerLibraryCategoryArraySerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            // This runs on both branches, so even a type info built from a runtime converter is
            // attributed to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes null for a null array, otherwise a JSON array whose elements each go through
        /// ViewerLibraryCategorySerializeHandler. For example, a two-element array whose second
        /// entry is null produces [{...},null], because the element handler writes null itself.
        /// </summary>
        private void ViewerLibraryCategoryArraySerializeHandler(Utf8JsonWriter writer, ViewerLibraryCategory[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                ViewerLibraryCategorySerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }
        /// <summary>
        /// Caches the node type info the same way as the category array, resolving through Options
        /// and reaching Create_ViewerLibraryNode.
        /// </summary>
        public JsonTypeInfo<ViewerLibraryNode> ViewerLibraryNode => _ViewerLibraryNode ??= (JsonTypeInfo<ViewerLibraryNode>)Options.GetTypeInfo(typeof(ViewerLibraryNode));
        private JsonTypeInfo<ViewerLibraryNode> Create_ViewerLibraryNode(JsonSerializerOptions options)
        {
            // As with the array, a converter registered at runtime replaces the metadata built
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<ViewerLibraryNode>(options, out JsonTypeInfo<ViewerLibraryNode> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<ViewerLibraryNode>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new ViewerLibraryNode((global::System.Guid)args[0], (global::System.Guid)args[1], (global::System.Nullable<global::System.Guid>)args[2], (int)args[3], (global::Elvoro.Viewer.Contracts.Library.ViewerLibraryNodeKind)args[4], (string)args[5], (string)args[6], (string)args[7], (string)args[8], (string)args[9], (global::System.Nullable<global::System.Guid>)args[10], (bool)args[11]),
                    PropertyMetadataInitializer = _ => ViewerLibraryNodePropInit(options),
                    ConstructorParameterMetadataInitializer = ViewerLibraryNodeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(ViewerLibraryNode).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(global::System.Guid), typeof(global::System.Guid), typeof(global::System.Nullable<global::System.Guid>), typeof(int), typeof(global::Elvoro.Viewer.Contracts.Library.ViewerLibraryNodeKind), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.Guid>), typeof(bool) }, null),
                    SerializeHandler = ViewerLibraryNodeSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling for node members to the options.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
