/*
 * Test harness for the inspector. Every test in the collection runs on one shared headless
 * Avalonia session, and tests run one at a time. ServedWindow shows a small window, points the
 * discovery directory at a fresh temp folder, and starts the desktop agent server over that
 * window. InspectorClient connects to the named pipe from the discovery entry and sends JSON-RPC
 * requests one at a time: it writes a request frame, then reads the next frame as the reply.
 * Disposing the served window stops the server before tearing down the window and its helpers.
 */
using System.IO.Pipes;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using XamlMcp.Agent.Hosting;
using XamlMcp.Avalonia;
using XamlMcp.Avalonia.Compat;
using XamlMcp.Avalonia.Dispatch;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Avalonia.Observation;
using XamlMcp.Protocol;
using XamlMcp.Protocol.Framing;
using XamlMcp.Protocol.JsonRpc;
using Xunit;

namespace Elvoro.Tests.Inspector;

/// <summary>Runs inspector tests on one headless Avalonia UI thread that renders with Skia.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class InspectorHeadless
{
    /// <summary>
    /// Test classes join this collection through [Collection(InspectorHeadless.Name)].
    /// </summary>
    public const string Name = "Inspector headless";

    /// <summary>
    /// The session starts on first use and is then shared by every later Run.
    /// </summary>
    private static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(InspectorTestApp)));

    /// <summary>
    /// Dispatch takes a function that returns a result, so the body is wrapped to return true. The
    /// body runs on the session's UI thread.
    /// </summary>
    public static Task Run(Func<Task> body) =>
        Session.Value.Dispatch(async () => { await body(); return true; }, CancellationToken.None);
}

public sealed class InspectorTestApp : Application
{
    /// <summary>
    /// Headless drawing is off, so Skia renders real pixels, which the screenshot test needs.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<InspectorTestApp>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize() => Styles.Add(new FluentTheme());
}

/// <summary>
/// A shown window served by the inspector exactly as <c>AttachXamlMcp</c> wires it, except that
/// the roots come from the window rather than a desktop lifetime (the headless one has none).
/// </summary>
internal sealed class ServedWindow : IAsyncDisposable
{
    /// <summary>
    /// Both helpers belong to this instance and are disposed in DisposeAsync.
    /// </summary>
    private readonly PopupRegistry _popups = new();
    private readonly TopLevelJournal _journal = new();

    private ServedWindow()
    {
        // A new folder for each instance keeps discovery entries apart, since Discovery expects
        // exactly one.
        Directory = Path.Combine(Path.GetTempPath(), "elvoro-inspector-" + Guid.NewGuid().ToString("N"));
        // This is set before the server starts, so the server's discovery entry lands in
        // Directory. It is process-wide, which is one reason tests must not run in parallel.
        Environment.SetEnvironmentVariable("XAML_MCP_DIR", Directory);
        Window = new Window
        {
            Width = 300,
            Height = 120,
            Content = new StackPanel { Children = { new TextBlock { Text = "Chapter one" }, new Button { Name = "Save", Content = "Save" } } },
        };
        Window.Show();
        // The roots provider returns only this window, because the headless platform has no
        // desktop lifetime to list windows from.
        Server = DesktopAgentServer.Start(new InspectorService(
            AvaloniaCompat.Create(), new NodeRegistry(), new DesktopRootsProvider(_popups, () => new TopLevel[] { Window }), _journal, new UiDispatcher()));
    }

    public string Directory { get; }
    public Window Window { get; }
    public DesktopAgentServer Server { get; }

    public static ServedWindow Start() => new();

    /// <summary>
    /// Fails unless the directory holds exactly one discovery entry.
    /// </summary>
    public DiscoveryInstanceDto Discovery => Assert.Single(DiscoveryCatalog.Read(Directory));

    public async Task<InspectorClient> ConnectAsync(bool authenticate = true)
    {
        var client = await InspectorClient.ConnectAsync(Discovery.PipeName);
        if (authenticate)
        {
            // The token comes from the discovery entry, and a successful authenticate returns no
            // error.
            Assert.Null((await client.CallAsync(ProtocolMethods.Authenticate, new AuthenticateRequest(Discovery.Token))).Error);
        }

        return client;
    }

    public async ValueTask DisposeAsync()
    {
        // The server is stopped first so that no request arrives after the window and its helpers
        // are gone.
        await Server.DisposeAsync();
        Window.Close();
        _popups.Dispose();
        _journal.Dispose();
    }
}

internal sealed class InspectorClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;
    private readonly FrameReader _reader;
    private readonly FrameWriter _writer;
    /// <summary>
    /// Incremented before each request, so the first request has id 1.
    /// </summary>
    private int _id;

    private InspectorClient(NamedPipeClientStream pipe)
    {
        _pipe = pipe;
        // Replies larger than ResponseLimits.MaxBytes are refused by the reader.
        _reader = new FrameReader(pipe, () => ResponseLimits.MaxBytes);
        _writer = new FrameWriter(pipe);
    }

    public static async Task<InspectorClient> ConnectAsync(string pipeName)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Waits up to 5000 ms for the server's pipe.
        await pipe.ConnectAsync(5000);
        return new InspectorClient(pipe);
    }

    public async Task<JsonRpcResponse> CallAsync(string method, object parameters)
    {
        var request = new { jsonrpc = "2.0", id = ++_id, method, @params = parameters };
        await _writer.WriteFrameAsync(JsonSerializer.SerializeToUtf8Bytes(request, InspectorJson.Options));
        // The next frame is taken as this request's reply; overlapping calls would mix up replies.
        byte[] frame = (await _reader.ReadFrameAsync())!;
        return JsonSerializer.Deserialize<JsonRpcResponse>(frame, InspectorJson.Options)!;
    }

    public async Task<T> ResultAsync<T>(string method, object parameters)
    {
        JsonRpcResponse response = await CallAsync(method, parameters);
        Assert.Null(response.Error);
        // Result arrives as a JsonElement and is deserialized into T with the inspector's JSON
        // options.
        return ((JsonElement)response.Result!).Deserialize<T>(InspectorJson.Options)!;
    }

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();
}
