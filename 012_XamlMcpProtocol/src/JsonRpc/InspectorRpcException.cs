namespace XamlMcp.Protocol.JsonRpc;

/// <summary>
/// A method failure the client is meant to see: the server answers it as a JSON-RPC error with
/// <see cref="Code"/> and the message.
/// </summary>
public sealed class InspectorRpcException : Exception
{
    public InspectorRpcException(InspectorErrorCode code, string message)
        : base(message)
    {
        Code = code;
    }

    public InspectorErrorCode Code { get; }
}
