using System.Text.Json;
using System.Text.Json.Serialization;

namespace XamlMcp.Protocol;

/// <summary>
/// The one JSON shape both sides use: camelCase names, case-insensitive reading, enums as
/// camelCase strings.
/// </summary>
public static class InspectorJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
