using System.Text.Json;
using System.Text.Json.Serialization;

namespace XamlMcp.Protocol.JsonRpc;

/// <summary>
/// One JSON-RPC 2.0 request as it arrives in a frame. <see cref="Params"/> stays raw JSON until
/// the method handler deserializes it into its own request type with <see cref="JsonRpcParams"/>.
/// </summary>
public sealed record JsonRpcRequest
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; init; } = "2.0";

    /// <summary>The caller's id (number or string), echoed in the response.</summary>
    public JsonElement? Id { get; init; }

    /// <summary>One of <see cref="ProtocolMethods"/>.</summary>
    public string Method { get; init; } = "";

    public JsonElement? Params { get; init; }
}

/// <summary>
/// One JSON-RPC 2.0 response: exactly one of <see cref="Result"/> and <see cref="Error"/> is set.
/// </summary>
public sealed record JsonRpcResponse
{
    [JsonPropertyName("jsonrpc")]
    public string JsonRpc { get; init; } = "2.0";

    public JsonElement? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Result { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public JsonRpcError? Error { get; init; }
}

/// <summary>
/// The error member of a response. <see cref="Code"/> is an <see cref="InspectorErrorCode"/>
/// value, or a JSON-RPC reserved code (-32700 parse error, -32600 invalid request, -32603
/// internal error) for failures outside any method.
/// </summary>
public sealed record JsonRpcError(int Code, string Message);
