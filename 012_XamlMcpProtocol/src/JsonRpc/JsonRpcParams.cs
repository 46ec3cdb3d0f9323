using System.Text.Json;

namespace XamlMcp.Protocol.JsonRpc;

/// <summary>Typed access to a request's params.</summary>
public static class JsonRpcParams
{
    /// <summary>
    /// Deserializes the params into <typeparamref name="T"/> with <see cref="InspectorJson.Options"/>.
    /// Absent or null params read as an empty object, so request types fall back to their
    /// defaults. Params that do not fit the type fail as <see cref="InspectorErrorCode.InvalidParams"/>.
    /// </summary>
    public static T Deserialize<T>(JsonRpcRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        try
        {
            return request.Params is { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } element
                ? element.Deserialize<T>(InspectorJson.Options)!
                : JsonSerializer.Deserialize<T>("{}", InspectorJson.Options)!;
        }
        catch (Exception error) when (error is JsonException or NotSupportedException or InvalidOperationException)
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"Invalid params for '{request.Method}': {error.Message}");
        }
    }
}
