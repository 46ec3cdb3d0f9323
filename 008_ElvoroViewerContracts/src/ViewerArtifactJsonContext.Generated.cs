/*
 * Describes how ViewerTagDetail objects are read from and written to JSON through
 * System.Text.Json's metadata model. When the options bound to this context build the type
 * information, ViewerTagDetailPropInit supplies one property descriptor for each of the 14
 * properties, and ViewerTagDetailCtorParamInit supplies the matching constructor parameters. Every
 * property setter throws, so reading can only fill an object by matching JSON members to those
 * constructor parameters. Writing can skip the descriptors: ViewerTagDetailSerializeHandler emits
 * the object straight onto a Utf8JsonWriter in the same 14-member order. ViewerTagDetailArray
 * resolves the array type once through Options and caches it.
 */
namespace Elvoro.Viewer.Contracts;

using global::Elvoro.Viewer.Contracts.Library;
using global::Elvoro.Viewer.Contracts.Media;
using global::Elvoro.Viewer.Contracts.Review;
using global::Elvoro.Viewer.Contracts.Workspace;
using global::System;
using global::System.Buffers;
using global::System.Buffers.Text;
using global::System.Collections.Generic;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Globalization;
using global::System.IO;
using global::System.Reflection;
using global::System.Runtime.CompilerServices;
using global::System.Text;
using global::System.Text.Encodings.Web;
using global::System.Text.Json;
using global::System.Text.Json.Nodes;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Converters;
using global::System.Text.Json.Serialization.Metadata;

internal partial class ViewerArtifactJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Builds the 14 property descriptors that the options use for ViewerTagDetail, one block per
    /// property. Each block fills a JsonPropertyInfoValues&lt;T&gt; with a typed getter, a throwing
    /// setter and reflection details, then turns it into a JsonPropertyInfo tied to the given
    /// options. Array index N lines up with constructor parameter Position N in
    /// ViewerTagDetailCtorParamInit, from TagId at 0 to ProfileColorHex at 13, so reordering one
    /// list without the other breaks that pairing.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ViewerTagDetailPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The size must equal the number of blocks below, which is 14, indexes 0 to 13; a larger
        // array would leave null entries and a smaller one would throw IndexOutOfRangeException at
        // properties[13].
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[14];

        // The generic argument must be the declared property type, here Guid, because the getter's
        // return value and the converter the options choose are both typed by it.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            // These flags describe a public, non-virtual instance property rather than a field;
            // the same values repeat in every block below.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).TagId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TagId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("TagId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // Binds the descriptor to these specific options, so the result belongs to that options
        // instance and its converters.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).TagTypeId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TagTypeId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("TagTypeId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IsPov,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsPov",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IsPov", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IsThread,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsThread",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IsThread", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

        // Nullable<Guid> lets a missing asset id be read as and written as JSON null instead of
        // the all-zero Guid.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Nullable<global::System.Guid>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).ProfileAssetId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProfileAssetId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("ProfileAssetId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<Nullable<global::System.Guid>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IconAssetId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IconAssetId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IconAssetId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(Nullable<global::System.Guid>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

        // GalleryAssetIds is the only reference-typed property marked non-nullable, which is why
        // it alone gets the two extra flags below.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).GalleryAssetIds,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "GalleryAssetIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("GalleryAssetIds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(global::System.Guid[]), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
        // With IsGetNullable false, options that enforce nullable annotations reject a null
        // GalleryAssetIds during serialization instead of writing JSON null.
        properties[6].IsGetNullable = false;
        // With IsSetNullable false, the same enforcement rejects a JSON null for this member
        // during deserialization.
        properties[6].IsSetNullable = false;

        // The string properties from here on have no matching flag overrides, so they accept null
        // in both directions; this fits their constructor parameters, which default to null.
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IconGlyph,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IconGlyph",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IconGlyph", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IconWeight,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IconWeight",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IconWeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

        var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IconColorHex,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IconColorHex",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IconColorHex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);

        // IsImportant sits at index 10 between the icon and profile strings, and this position
        // must still match Position 10 in the constructor list.
        var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).IsImportant,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsImportant",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("IsImportant", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);

        var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).ProfileGlyph,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProfileGlyph",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("ProfileGlyph", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

        var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).ProfileWeight,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProfileWeight",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("ProfileWeight", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

        var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail)obj).ProfileColorHex,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProfileColorHex",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail).GetProperty("ProfileColorHex", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        // The last slot filled is index 13, which confirms all 14 entries are set before the array
        // is returned.
        properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

        // The caller takes ownership of the array, and it is created fresh on every call, so
        // nothing is shared between options instances.
        return properties;
    }

    /// <summary>
    /// Writes one ViewerTagDetail straight to the writer without going through the property
    /// descriptors, in the same member order as ViewerTagDetailPropInit. JSON keys come from the
    /// PropName_ fields, not from the PropertyName strings above, so this handler does not consult
    /// the naming policy at runtime.
    /// </summary>
    private void ViewerTagDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail? value)
    {
        // A null instance becomes a bare JSON null, and no object braces are opened.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        // Every WriteStartObject must be paired with the WriteEndObject at the end; an exception
        // in between leaves the writer mid-object.
        writer.WriteStartObject();
        // Utf8JsonWriter writes a Guid as a quoted string in the hyphenated 8-4-4-4-12 hex form,
        // 36 characters long.
        writer.WriteString(PropName_tagId, value.TagId);
        writer.WriteString(PropName_tagTypeId, value.TagTypeId);
        // Booleans are written as JSON true or false, never as strings, so a reader expecting
        // "true" in quotes would not match.
        writer.WriteBoolean(PropName_isPov, value.IsPov);
        writer.WriteBoolean(PropName_isThread, value.IsThread);
        // The name is written separately here because the value goes through JsonSerializer with
        // the NullableGuid metadata, which writes JSON null when the id has no value, for example
        // "profileAssetId": null if the field holds that key.
        writer.WritePropertyName(PropName_profileAssetId);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ProfileAssetId, NullableGuid);
        writer.WritePropertyName(PropName_iconAssetId);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.IconAssetId, NullableGuid);
        // The array value goes to GuidArraySerializeHandler right after its property name, so that
        // handler must write exactly one JSON value to keep the object valid.
        writer.WritePropertyName(PropName_galleryAssetIds);
        GuidArraySerializeHandler(writer, value.GalleryAssetIds);
        // Utf8JsonWriter.WriteString with a null string writes JSON null, so an unset glyph
        // appears as null rather than being left out.
        writer.WriteString(PropName_iconGlyph, value.IconGlyph);
        writer.WriteString(PropName_iconWeight, value.IconWeight);
        writer.WriteString(PropName_iconColorHex, value.IconColorHex);
        writer.WriteBoolean(PropName_isImportant, value.IsImportant);
        writer.WriteString(PropName_profileGlyph, value.ProfileGlyph);
        writer.WriteString(PropName_profileWeight, value.ProfileWeight);
        writer.WriteString(PropName_profileColorHex, value.ProfileColorHex);
        // Closes the object opened above, after all 14 members; the output always holds every
        // member, including the null ones.
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the 14 constructor parameters that deserialization fills from matching JSON
    /// members, since the property setters cannot be used. Each Name pairs a parameter with a
    /// property of the same name in ViewerTagDetailPropInit, and Position gives its slot in the
    /// constructor call; both lists must stay in step.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ViewerTagDetailCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // The first seven parameters, TagId through GalleryAssetIds, record no default value,
            // unlike positions 7 to 13 below.
            Name = "TagId",
            ParameterType = typeof(global::System.Guid),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "TagTypeId",
            ParameterType = typeof(global::System.Guid),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "IsPov",
            ParameterType = typeof(bool),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "IsThread",
            ParameterType = typeof(bool),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // IsNullable true lets a JSON null bind to this Nullable<Guid> parameter as "no
            // value".
            Name = "ProfileAssetId",
            ParameterType = typeof(Nullable<global::System.Guid>),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "IconAssetId",
            ParameterType = typeof(Nullable<global::System.Guid>),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // IsNullable false matches the non-nullable property flags set earlier for
            // GalleryAssetIds, so enforcing options reject a JSON null here as well.
            Name = "GalleryAssetIds",
            ParameterType = typeof(global::System.Guid[]),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // From this parameter to position 13, HasDefaultValue is true, so a JSON object that
            // omits these members still builds: strings become null and IsImportant becomes false.
            Name = "IconGlyph",
            ParameterType = typeof(string),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "IconWeight",
            ParameterType = typeof(string),
            Position = 8,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "IconColorHex",
            ParameterType = typeof(string),
            Position = 9,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            // The only default that is not null: a missing IsImportant member yields false, the
            // same value a bool gets by default.
            Name = "IsImportant",
            ParameterType = typeof(bool),
            Position = 10,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ProfileGlyph",
            ParameterType = typeof(string),
            Position = 11,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ProfileWeight",
            ParameterType = typeof(string),
            Position = 12,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
        {
            Name = "ProfileColorHex",
            ParameterType = typeof(string),
            Position = 13,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Gives the typed metadata for ViewerTagDetail arrays, fetched from Options on first use and
    /// reused after that.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]> ViewerTagDetailArray
    {
        // The ?? assignment fills _ViewerTagDetailArray only while it is null, so repeat calls
        // return the stored instance; the cast assumes Options returns the generic JsonTypeInfo
        // for this exact array type.
        get => _ViewerTagDetailArray ?? (_ViewerTagDetailArray = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[]>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Library.ViewerTagDetail[])));
    }
}
