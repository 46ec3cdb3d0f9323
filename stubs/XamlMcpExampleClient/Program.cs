// XamlMcpExampleClient: an example client of the in-app inspector, standing in for the outside
// inspector server that normally calls the app's pipe. Start the app with XAML_MCP=1 (and the same
// XAML_MCP_DIR as here, if set), then run:
//   dotnet run --project stubs/XamlMcpExampleClient -- [--wait SECONDS] [--depth N]
// It picks the newest discovery file, connects, authenticates, and prints the answers of
// getCapabilities and getTree.
using System.IO.Pipes;
using System.Text.Json;
using XamlMcp.Protocol;
using XamlMcp.Protocol.Framing;
using XamlMcp.Protocol.JsonRpc;

int waitSeconds = 0;
int depth = 4;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--wait": waitSeconds = int.Parse(args[i + 1]); break;
        case "--depth": depth = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

string directory = DiscoveryPaths.ResolveDirectory();
DateTime giveUp = DateTime.UtcNow.AddSeconds(waitSeconds);
DiscoveryInstanceDto? instance;
while ((instance = DiscoveryCatalog.Read(directory).MaxBy(static i => i.StartedUtc)) is null && DateTime.UtcNow < giveUp)
{
    await Task.Delay(250);
}

if (instance is null)
{
    Console.Error.WriteLine($"No inspector found in {directory}: start the app with XAML_MCP=1.");
    return 1;
}

Console.WriteLine($"# {instance.ProcessName} (pid {instance.Pid}) on pipe {instance.PipeName}");
await using var pipe = new NamedPipeClientStream(".", instance.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
await pipe.ConnectAsync(10_000);
var reader = new FrameReader(pipe, static () => ResponseLimits.MaxBytes);
var writer = new FrameWriter(pipe);
int nextId = 1;

async Task<JsonElement> CallAsync(string method, object parameters)
{
    var request = new { jsonrpc = "2.0", id = nextId++, method, @params = parameters };
    await writer.WriteFrameAsync(JsonSerializer.SerializeToUtf8Bytes(request, InspectorJson.Options));
    byte[] frame = await reader.ReadFrameAsync() ?? throw new IOException("The app closed the connection.");
    JsonRpcResponse response = JsonSerializer.Deserialize<JsonRpcResponse>(frame, InspectorJson.Options)!;
    if (response.Error is { } error)
    {
        throw new InvalidOperationException($"{method} failed with {error.Code}: {error.Message}");
    }

    return (JsonElement)response.Result!;
}

var pretty = new JsonSerializerOptions { WriteIndented = true };
await CallAsync(ProtocolMethods.Authenticate, new AuthenticateRequest(instance.Token));
Console.WriteLine("# getCapabilities");
Console.WriteLine(JsonSerializer.Serialize(await CallAsync(ProtocolMethods.GetCapabilities, new { }), pretty));
Console.WriteLine("# getTree");
Console.WriteLine(JsonSerializer.Serialize(await CallAsync(ProtocolMethods.GetTree, new TreeRequest { Depth = depth }), pretty));
return 0;
