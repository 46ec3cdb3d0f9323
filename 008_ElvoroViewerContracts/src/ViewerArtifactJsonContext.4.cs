/*
 * Supplies System.Text.Json metadata for the review spec types, so they serialize from fixed
 * descriptions instead of reflection-based discovery of members. For ViewerReviewSpec it pairs a
 * property list with a matching list of constructor parameters, and the two are tied together by
 * member name when a JSON object is read back. It also has a direct writer that emits the object
 * without going through that property list. ViewerReviewTargetKind and ViewerReviewTargetLevelSpec
 * are reached through lazily cached JsonTypeInfo properties resolved via Options. Their Create_
 * methods prefer a runtime custom converter registered in the options and otherwise build enum or
 * object metadata, stamping this context as the originating resolver.
 */
namespace Elvoro.Viewer.Contracts;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Elvoro.Viewer.Contracts.Review;

internal partial class ViewerArtifactJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds the nine property descriptions for ViewerReviewSpec in a fixed order: four arrays,
    /// RequestComments, two nullable flags and two always-ignored flags. Each entry pairs a static
    /// getter with a setter that throws. Reading therefore cannot assign properties one by one;
    /// incoming values must reach the object through the constructor parameters described in
    /// ViewerReviewSpecCtorParamInit, matched by the same names.
    /// </summary>
    private static JsonPropertyInfo[] ViewerReviewSpecPropInit(JsonSerializerOptions options)
    {
        // The array length must equal the number of slots filled below; an extra slot would stay
        // null and a missing one would throw IndexOutOfRangeException.
        var properties = new JsonPropertyInfo[9];

        // Timelines, array of ViewerReviewTimelineSpec; a null Converter lets the options pick the
        // converter for the array type.
        var info1 = new JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTimelineSpec[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).Timelines,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Timelines",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("Timelines", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTimelineSpec[]), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTimelineSpec[]>(options, info1);
        // Both read and write sides are recorded as not nullable, matching the non-nullable array
        // declaration.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // TargetLevels follows the same pattern as Timelines: a casting getter, a throwing setter
        // and non-nullable flags.
        var info2 = new JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).TargetLevels,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TargetLevels",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("TargetLevels", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec[]), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec[]>(options, info2);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Metrics is described exactly like the other array properties, with its values supplied
        // through constructor parameter position 2.
        var info3 = new JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).Metrics,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Metrics",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("Metrics", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]>(options, info3);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Questions is the last array property and maps to constructor parameter position 3.
        var info4 = new JsonPropertyInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).Questions,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Questions",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("Questions", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec[]), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec[]>(options, info4);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // RequestComments is a plain bool, so no nullability flags are set after creating its
        // property info.
        var info5 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).RequestComments,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RequestComments",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("RequestComments", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

        // NudgeUnanswered is bool?, so null is a legal value that is written and read as JSON
        // null.
        var info6 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).NudgeUnanswered,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "NudgeUnanswered",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("NudgeUnanswered", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info6);

        // CollectFavorites is described like NudgeUnanswered: a nullable bool with a throwing
        // setter.
        var info7 = new JsonPropertyInfoValues<bool?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = static obj => ((global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec)obj).CollectFavorites,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CollectFavorites",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("CollectFavorites", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info7);

        // OffersUnansweredPrompt has no getter or setter and IgnoreCondition Always, so it is
        // never written or read. The entry still exists so the property stays known to the
        // metadata and its attributes can be found.
        var info8 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OffersUnansweredPrompt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("OffersUnansweredPrompt", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

        // OffersFavorites is ignored in the same way as OffersUnansweredPrompt, which is why the
        // direct writer below emits only seven properties.
        var info9 = new JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec),
            Converter = null,
            Getter = null,
            Setter = null,
            IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OffersFavorites",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec).GetProperty("OffersFavorites", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info9);

        return properties;
    }

    /// <summary>
    /// Writes a ViewerReviewSpec directly to the Utf8JsonWriter, in the same order as the property
    /// list minus the two ignored entries. Names come from the PropName_ fields, and each array is
    /// delegated to its own array handler.
    /// </summary>
    private void ViewerReviewSpecSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Elvoro.Viewer.Contracts.Review.ViewerReviewSpec? value)
    {
        // A null spec becomes a JSON null literal rather than an empty object, so a reader sees
        // the absence of the value.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // Every array property is always written, with its name first and then the array handler
        // emitting the value.
        writer.WritePropertyName(PropName_timelines);
        ViewerReviewTimelineSpecArraySerializeHandler(writer, value.Timelines);
        writer.WritePropertyName(PropName_targetLevels);
        ViewerReviewTargetLevelSpecArraySerializeHandler(writer, value.TargetLevels);
        writer.WritePropertyName(PropName_metrics);
        ViewerReviewMetricSpecArraySerializeHandler(writer, value.Metrics);
        writer.WritePropertyName(PropName_questions);
        ViewerReviewQuestionSpecArraySerializeHandler(writer, value.Questions);
        // WriteBoolean writes the name and the value in one call; this works because
        // RequestComments can never be null.
        writer.WriteBoolean(PropName_requestComments, value.RequestComments);
        writer.WritePropertyName(PropName_nudgeUnanswered);
        // Nullable flags go through JsonSerializer.Serialize with NullableBoolean, so a null value
        // is still written as a property holding null rather than being left out. For example,
        // NudgeUnanswered null and CollectFavorites false write null and false under their two
        // names.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.NudgeUnanswered, NullableBoolean);
        writer.WritePropertyName(PropName_collectFavorites);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.CollectFavorites, NullableBoolean);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the seven constructor parameters the reader fills for ViewerReviewSpec, ordered by
    /// Position 0 through 6. Names equal the property names above, which is how JSON values are
    /// routed to parameters.
    /// </summary>
    private static JsonParameterInfoValues[] ViewerReviewSpecCtorParamInit() => new JsonParameterInfoValues[]
    {
        new()
        {
            // The first five parameters have no default value and are not nullable, so they are
            // genuine constructor arguments.
            Name = "Timelines",
            ParameterType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTimelineSpec[]),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "TargetLevels",
            ParameterType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec[]),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Metrics",
            ParameterType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewMetricSpec[]),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "Questions",
            ParameterType = typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewQuestionSpec[]),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "RequestComments",
            ParameterType = typeof(bool),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new()
        {
            Name = "NudgeUnanswered",
            ParameterType = typeof(bool?),
            Position = 5,
            IsNullable = true,
            IsMemberInitializer = true,
        },
        new()
        {
            Name = "CollectFavorites",
            ParameterType = typeof(bool?),
            Position = 6,
            IsNullable = true,
            IsMemberInitializer = true,
        }
    };

    /// <summary>
    /// Caches the enum metadata on first access with ??=; later reads return the stored instance
    /// without asking the options again.
    /// </summary>
    public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind> ViewerReviewTargetKind =>
        _ViewerReviewTargetKind ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind));

    /// <summary>
    /// Builds the metadata for the ViewerReviewTargetKind enum, letting a converter found at
    /// runtime in the options take precedence over the enum converter built here.
    /// </summary>
    private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind> Create_ViewerReviewTargetKind(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind> jsonTypeInfo))
        {
            // With no runtime custom converter, the value is handled by the enum converter
            // supplied by JsonMetadataServices for these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetKind>(options));
        }

        // Whichever branch produced the info, this context is recorded as its originating
        // resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same lazy cache pattern as ViewerReviewTargetKind, for the level spec's object metadata.
    /// </summary>
    public JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec> ViewerReviewTargetLevelSpec =>
        _ViewerReviewTargetLevelSpec ??= (JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec>)Options.GetTypeInfo(typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec));

    /// <summary>
    /// Builds object metadata for ViewerReviewTargetLevelSpec unless a runtime custom converter in
    /// the options supplies the type info instead.
    /// </summary>
    private JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec> Create_ViewerReviewTargetLevelSpec(JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec>(options, out JsonTypeInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec>
            {
                // With no parameterless creator, every instance must be built by the
                // three-argument constructor below.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec((string)args[0], (string)args[1], (global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetSpec[])args[2]),
                PropertyMetadataInitializer = _ => ViewerReviewTargetLevelSpecPropInit(options),
                ConstructorParameterMetadataInitializer = ViewerReviewTargetLevelSpecCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(string), typeof(string), typeof(global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetSpec[]) }, null),
                SerializeHandler = ViewerReviewTargetLevelSpecSerializeHandler,
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Elvoro.Viewer.Contracts.Review.ViewerReviewTargetLevelSpec>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set on both paths, including when a runtime converter supplied the info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
