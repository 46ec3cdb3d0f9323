using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Elvoro.Persistence;

/// <summary>
/// The one set of JSON options every stored payload is written and read with: record payloads,
/// manifests and side stores. Property names are camelCase (the readable export reads them by
/// those names); output is compact and keeps declaration order, so the same DTO always yields
/// the same bytes and therefore the same payload hash.
/// </summary>
internal static class CanonicalJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.General)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
        };
        // Frozen so no caller can change how the canonical bytes are produced.
        options.MakeReadOnly();
        return options;
    }
}
