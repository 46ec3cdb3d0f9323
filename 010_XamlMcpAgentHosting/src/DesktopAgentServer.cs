/*
 * Hosts the inspector endpoint inside the app. Start builds the discovery record with a fresh pipe
 * name and token, writes it to disk, then runs an accept loop that opens a new pipe instance per
 * client and hands each one to ServeAsync. ServeAsync reads frames, passes each to AnswerAsync
 * under a semaphore shared by all connections, and sends the reply through WriteAsync, which
 * enforces the response size limit. _gate guards the disposed flag, the discovery record and the
 * session list; DisposeAsync deletes the file, cancels, closes every pipe and then waits for all
 * tasks.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using XamlMcp.Protocol;
using XamlMcp.Protocol.Framing;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Agent.Hosting;

/// <summary>
/// The in-app end of the inspector: a named-pipe server (a Unix domain socket outside Windows)
/// speaking JSON-RPC 2.0 in <c>Content-Length</c> frames, announced by a discovery file that
/// holds the pipe name and a random token.
///
/// Every connection must first call <see cref="ProtocolMethods.Authenticate"/> with that token;
/// until then every other request is refused with <see cref="InspectorErrorCode.Unauthenticated"/>.
/// Requests are answered one at a time across all connections. The discovery file is written
/// at start and removed at dispose.
/// </summary>
public sealed class DesktopAgentServer : IAsyncDisposable
{
    /// <summary>Largest request frame accepted.</summary>
    public const int MaxRequestBytes = 1024 * 1024;

    /// <summary>
    /// Standard JSON-RPC 2.0 codes for unparseable JSON, a request with no method, and an
    /// unexpected failure; other failures use InspectorErrorCode values.
    /// </summary>
    private const int ParseError = -32700;
    private const int InvalidRequest = -32600;
    private const int InternalError = -32603;

    private readonly IAgentEndpoint _endpoint;
    private readonly string _pipeName;
    /// <summary>
    /// Kept as UTF-8 bytes so AnswerAsync can compare the presented token with FixedTimeEquals.
    /// </summary>
    private readonly byte[] _token;
    private readonly string _discoveryPath;
    /// <summary>
    /// Cancelled by DisposeAsync to stop the accept loop and every session; disposed only after
    /// they have all finished.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Held while one request is answered, so the endpoint never handles two requests at once, even
    /// from different connections.
    /// </summary>
    private readonly SemaphoreSlim _oneRequest = new(1, 1);
    /// <summary>
    /// Guards _disposed, _instance, _sessions and the discovery file writes.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Each accepted pipe with the task serving it; finished entries are pruned on the next accept.
    /// </summary>
    private readonly List<(NamedPipeServerStream Pipe, Task Session)> _sessions = new();
    private DiscoveryInstanceDto _instance;
    private Task _acceptLoop = Task.CompletedTask;
    /// <summary>
    /// 0 while running, 1 once DisposeAsync has begun; read and set only under _gate.
    /// </summary>
    private int _disposed;

    private DesktopAgentServer(IAgentEndpoint endpoint, string pipeName, string token, string discoveryPath, DiscoveryInstanceDto instance)
    {
        _endpoint = endpoint;
        _pipeName = pipeName;
        _token = Encoding.UTF8.GetBytes(token);
        _discoveryPath = discoveryPath;
        _instance = instance;
    }

    /// <summary>
    /// Writes the discovery file into <see cref="DiscoveryPaths.ResolveDirectory"/> and starts
    /// accepting connections.
    /// </summary>
    public static DesktopAgentServer Start(IAgentEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        using Process process = Process.GetCurrentProcess();
        CapabilitiesDto capabilities = endpoint.BuildCapabilities();
        // Pipe name is "xamlmcp-", the process id, a dash and 8 lowercase hex digits from 4 random
        // bytes; the same name is also the discovery file name.
        string pipeName = $"xamlmcp-{Environment.ProcessId}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";
        // The token is 32 random bytes in base64url text; a client has to read it from the
        // discovery file to authenticate.
        string token = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        DateTime now = DateTime.UtcNow;
        // MainWindowTitle starts empty and is filled in later by RefreshMainWindowTitle.
        var instance = new DiscoveryInstanceDto(
            SchemaVersion: ProtocolInfo.DiscoverySchemaVersion,
            Pid: Environment.ProcessId,
            ProcessStartedUtc: process.StartTime.ToUniversalTime(),
            PipeName: pipeName,
            Token: token,
            ProcessName: process.ProcessName,
            MainWindowTitle: "",
            StartedUtc: now,
            FrameworkId: capabilities.FrameworkId,
            FrameworkVersion: capabilities.FrameworkVersion);

        string directory = DiscoveryPaths.ResolveDirectory();
        string path = Path.Combine(directory, pipeName + ".json");
        var server = new DesktopAgentServer(endpoint, pipeName, token, path, instance);
        // The discovery file is written before the accept loop starts; Start returns without
        // waiting for any client.
        server.WriteDiscoveryFile();
        server._acceptLoop = Task.Run(server.AcceptLoopAsync);
        return server;
    }

    /// <summary>Rewrites the discovery file with the main window's current title.</summary>
    public void RefreshMainWindowTitle(string? title)
    {
        // Under the lock, two refreshes cannot share the temporary file, and a refresh after
        // dispose cannot recreate the deleted discovery file.
        lock (_gate)
        {
            if (_disposed != 0)
            {
                return;
            }

            // The record is replaced with a changed copy rather than edited in place.
            _instance = _instance with { MainWindowTitle = title ?? "" };
            WriteDiscoveryFile();
        }
    }

    /// <summary>Stops accepting, closes every connection and removes the discovery file.</summary>
    public async ValueTask DisposeAsync()
    {
        // Setting the flag under the lock makes a second dispose a no-op and stops
        // RefreshMainWindowTitle and the accept loop from acting afterwards.
        lock (_gate)
        {
            if (_disposed != 0)
            {
                return;
            }

            _disposed = 1;
        }

        // The file goes first, so no new client finds the server while it shuts down.
        TryDeleteDiscoveryFile();
        // Cancellation wakes the pending WaitForConnectionAsync, frame reads and semaphore waits.
        _stopping.Cancel();
        Task[] sessions;
        lock (_gate)
        {
            foreach (var (pipe, _) in _sessions)
            {
                // Closing each pipe also ends sessions that are blocked in a read or write.
                pipe.Dispose();
            }

            // The tasks are taken under the lock; with _disposed set, the accept loop can no
            // longer add sessions.
            sessions = _sessions.Select(static s => s.Session).ToArray();
        }

        try
        {
            await Task.WhenAll(sessions.Append(_acceptLoop)).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Sessions end by their pipes being closed under them; how they end does not matter here.
        }

        _stopping.Dispose();
    }

    private void WriteDiscoveryFile()
    {
        // The directory is created on every write, so a directory removed after start is
        // recreated.
        Directory.CreateDirectory(Path.GetDirectoryName(_discoveryPath)!);
        // The temporary file sits next to the target, so the move below is a rename within one
        // directory.
        string temporary = _discoveryPath + ".tmp";
        // FileMode.Create truncates any temporary file left over from an earlier write.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            // The file holds the token: readable by the user who runs the app only.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        // The stream is closed before the move, so the renamed file holds the full content.
        using (var stream = new FileStream(temporary, options))
        {
            JsonSerializer.Serialize(stream, _instance, InspectorJson.Options);
        }

        // Replaced in one step, so a reader never sees a half-written file.
        File.Move(temporary, _discoveryPath, overwrite: true);
    }

    private void TryDeleteDiscoveryFile()
    {
        try
        {
            // A failure is only traced, so DisposeAsync still goes on to cancel and close the
            // sessions.
            File.Delete(_discoveryPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Trace.WriteLine("XamlMcp: could not remove " + _discoveryPath + ": " + exception.Message);
        }
    }

    private async Task AcceptLoopAsync()
    {
        CancellationToken stopping = _stopping.Token;
        while (!stopping.IsCancellationRequested)
        {
            // A new pipe instance is made for each client; MaxAllowedServerInstances allows
            // several at once, and CurrentUserOnly restricts connections to the user running the
            // app.
            var pipe = new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try
            {
                await pipe.WaitForConnectionAsync(stopping).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // A failed wait disposes its pipe; during shutdown the loop ends, otherwise the
                // error is traced and a fresh pipe is tried.
                await pipe.DisposeAsync().ConfigureAwait(false);
                if (stopping.IsCancellationRequested)
                {
                    return;
                }

                Trace.WriteLine("XamlMcp: accept failed: " + exception.Message);
                continue;
            }

            lock (_gate)
            {
                // Dispose may have run between the connection and this lock; the snapshot in
                // DisposeAsync would then miss this pipe, so it is closed here.
                if (_disposed != 0)
                {
                    pipe.Dispose();
                    return;
                }

                // Pruning finished sessions stops the list from growing by one entry per
                // connection.
                _sessions.RemoveAll(static s => s.Session.IsCompleted);
                _sessions.Add((pipe, Task.Run(() => ServeAsync(pipe, stopping))));
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stopping)
    {
        // Each request frame is capped at MaxRequestBytes.
        var reader = new FrameReader(pipe, static () => MaxRequestBytes);
        var writer = new FrameWriter(pipe);
        // Authentication is held per connection, so every new connection starts unauthenticated.
        bool authenticated = false;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                byte[]? frame;
                try
                {
                    frame = await reader.ReadFrameAsync(stopping).ConfigureAwait(false);
                }
                catch (FrameTooLargeException tooLarge)
                {
                    // The body was never read, so the stream cannot be resynchronized: answer, then close.
                    await WriteAsync(writer, Error(null, (int)InspectorErrorCode.TooLarge, tooLarge.Message), stopping).ConfigureAwait(false);
                    return;
                }

                // A null frame means the stream ended cleanly.
                if (frame is null)
                {
                    return; // the client closed the connection
                }

                JsonRpcResponse response;
                // The wait observes stopping, so a session queued behind a long request still ends
                // at shutdown.
                await _oneRequest.WaitAsync(stopping).ConfigureAwait(false);
                try
                {
                    (response, authenticated) = await AnswerAsync(frame, authenticated, stopping).ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally, so a failing request does not block the other
                    // connections.
                    _oneRequest.Release();
                }

                // The reply is written after the semaphore is released, so a slow reader holds up
                // only its own connection.
                await WriteAsync(writer, response, stopping).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // Malformed frames, a vanished client and shutdown all end the connection.
            if (exception is MalformedFrameException)
            {
                // Only malformed frames are traced; a vanished client and shutdown are expected
                // endings.
                Trace.WriteLine("XamlMcp: closing connection: " + exception.Message);
            }
        }
        finally
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private async Task<(JsonRpcResponse Response, bool Authenticated)> AnswerAsync(byte[] frame, bool authenticated, CancellationToken stopping)
    {
        JsonRpcRequest? request;
        try
        {
            // Unparseable JSON gets ParseError with a null id, since no id could be read.
            request = JsonSerializer.Deserialize<JsonRpcRequest>(frame, InspectorJson.Options);
        }
        catch (JsonException exception)
        {
            return (Error(null, ParseError, "Parse error: " + exception.Message), authenticated);
        }

        // A JSON null yields a null request; it and a missing or empty method both get
        // InvalidRequest, with the id echoed when there is one.
        if (request is null || string.IsNullOrEmpty(request.Method))
        {
            return (Error(request?.Id, InvalidRequest, "Invalid request: no method."), authenticated);
        }

        try
        {
            // Authenticate is accepted in either state; a wrong token is answered with an error
            // and leaves the connection's state as it was.
            if (request.Method == ProtocolMethods.Authenticate)
            {
                AuthenticateRequest credentials = JsonRpcParams.Deserialize<AuthenticateRequest>(request);
                // A missing token compares as empty bytes; FixedTimeEquals is false for any length
                // mismatch and takes the same time for equal lengths whatever the content.
                byte[] presented = Encoding.UTF8.GetBytes(credentials.Token ?? "");
                if (!CryptographicOperations.FixedTimeEquals(presented, _token))
                {
                    throw new InspectorRpcException(InspectorErrorCode.Unauthenticated, "Wrong token.");
                }

                return (Result(request.Id, new AuthenticateResult(_endpoint.BuildCapabilities())), true);
            }

            if (!authenticated)
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.Unauthenticated,
                    $"Call '{ProtocolMethods.Authenticate}' with the discovery file's token first.");
            }

            // Only authenticated connections get this far; the endpoint's result becomes the
            // response's Result.
            object result = await _endpoint.HandleAsync(request, stopping).ConfigureAwait(false);
            return (Result(request.Id, result), true);
        }
        catch (InspectorRpcException exception)
        {
            // An InspectorRpcException keeps its own error code and message.
            return (Error(request.Id, (int)exception.Code, exception.Message), authenticated);
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
            // Cancellation during shutdown is rethrown, which ends ServeAsync; any other
            // cancellation is reported as an internal error below.
            throw;
        }
        catch (Exception exception)
        {
            // The message starts with the exception's type name, for example
            // "InvalidOperationException: ...".
            return (Error(request.Id, InternalError, exception.GetType().Name + ": " + exception.Message), authenticated);
        }
    }

    private static async Task WriteAsync(FrameWriter writer, JsonRpcResponse response, CancellationToken stopping)
    {
        byte[] body;
        try
        {
            // The result is typed only as object, so serializing it can fail; the response is then
            // replaced by an internal error with the same id.
            body = JsonSerializer.SerializeToUtf8Bytes(response, InspectorJson.Options);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            body = JsonSerializer.SerializeToUtf8Bytes(
                Error(response.Id, InternalError, "The result could not be serialized: " + exception.Message),
                InspectorJson.Options);
        }

        // The limit is checked on the serialized bytes; a body over ResponseLimits.MaxBytes is
        // replaced by a TooLarge error that states its size.
        if (body.Length > ResponseLimits.MaxBytes)
        {
            body = JsonSerializer.SerializeToUtf8Bytes(
                Error(response.Id, (int)InspectorErrorCode.TooLarge,
                    $"The response is {body.Length} bytes, over the {ResponseLimits.MaxBytes}-byte limit; narrow the request."),
                InspectorJson.Options);
        }

        await writer.WriteFrameAsync(body, stopping).ConfigureAwait(false);
    }

    /// <summary>
    /// Result and Error are never set together, as JSON-RPC requires.
    /// </summary>
    private static JsonRpcResponse Result(JsonElement? id, object result) => new() { Id = id, Result = result };

    private static JsonRpcResponse Error(JsonElement? id, int code, string message) =>
        new() { Id = id, Error = new JsonRpcError(code, message) };
}
