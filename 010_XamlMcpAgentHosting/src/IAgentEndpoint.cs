/*
 * Defines an agent endpoint contract: report its capabilities and answer one JSON-RPC request
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Agent.Hosting;

public interface IAgentEndpoint
{
    CapabilitiesDto BuildCapabilities();
    Task<object> HandleAsync(JsonRpcRequest request, CancellationToken cancellationToken);
}
