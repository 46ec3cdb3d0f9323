/*
 * Routes JSON-RPC requests by method name through a table built once in the constructor, where
 * each entry holds a capability key, an enabled flag and a handler. Read-only handlers parse their
 * parameters and call one service inside the dispatcher. Mutating handlers go through RunObserved
 * or RunObservedAsync, which wrap the change in the observation service and copy the resulting
 * change digest and snapshot into the result record. The per-area services share one node
 * registry, and the observation service also reuses the tree service. getCapabilities is built
 * from the same table, so an entry's key and flag decide both the dispatch and the advertised tool
 * set.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using XamlMcp.Agent.Hosting;
using XamlMcp.Avalonia.Assets;
using XamlMcp.Avalonia.Compat;
using XamlMcp.Avalonia.Dispatch;
using XamlMcp.Avalonia.Interaction;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Avalonia.Observation;
using XamlMcp.Avalonia.Values;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia;

/// <summary>
/// The Avalonia implementation: owns the method table, dispatches every request onto the UI thread,
/// and supplies the capabilities document.
///
/// Threading contract: every inspection method runs on the Avalonia UI thread via
/// <see cref="UiDispatcher"/>, so collection mutation never races the reads. <c>getCapabilities</c> is the
/// only method answered off the UI thread.
/// </summary>
public sealed class InspectorService : IAgentEndpoint
{
    /// <summary>
    /// Kept because both the style service and the input service draw on it, and its Capabilities
    /// decide which entries are enabled and which tool flags are reported.
    /// </summary>
    private readonly AvaloniaCompat _compat;
    private readonly TreeService _tree;
    private readonly PropertyService _properties;
    private readonly StyleService _styles;
    private readonly ResourceService _resources;
    private readonly ScreenshotService _screenshots;
    private readonly PseudoClassService _pseudoClasses;
    private readonly InputService _input;
    private readonly ActionService _actions;
    private readonly AssetService _assets;
    private readonly ObservationService _observation;
    private readonly UiDispatcher _dispatcher;
    /// <summary>
    /// Maps each wire method name to its capability key, enabled flag and handler. HandleAsync uses
    /// it for dispatch, and BuildTools uses it to list the tools.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MethodEntry> _methods;

    public InspectorService(AvaloniaCompat compat, NodeRegistry nodes, IRootsProvider roots,
        TopLevelJournal journal, UiDispatcher dispatcher)
    {
        _compat = compat ?? throw new ArgumentNullException(nameof(compat));
        // The nodes, roots and journal are checked here but not stored, because only the services
        // built below keep them.
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(journal);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

        _tree = new TreeService(nodes, roots);
        _properties = new PropertyService(nodes);
        // The style service gets the compat layer's applied-style-frame lookup as a delegate, not
        // the whole compat object.
        _styles = new StyleService(nodes, _compat.GetAppliedStyleFrames);
        _resources = new ResourceService(nodes);
        _screenshots = new ScreenshotService(nodes, roots);
        _pseudoClasses = new PseudoClassService(nodes);
        _input = new InputService(nodes, roots, _compat);
        _actions = new ActionService(nodes);
        _assets = new AssetService();
        // The observation service receives the same tree service that answers getTree, so any
        // snapshot it takes comes from that shared instance.
        _observation = new ObservationService(nodes, roots, journal, _tree);

        // Capabilities are read once here, so whether getStyles is enabled is fixed for the life
        // of this instance.
        CompatCapabilities capabilities = _compat.Capabilities;
        // Ordinal matching makes method names case-sensitive. For example, "GetTree" finds no
        // entry and fails with MethodNotFound.
        _methods = new Dictionary<string, MethodEntry>(StringComparer.Ordinal)
        {
            ["getTree"] = new(
                "tree",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _tree.GetTree(JsonRpcParams.Deserialize<TreeRequest>(request)), ct)),
            ["search"] = new(
                "search",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _tree.Search(JsonRpcParams.Deserialize<SearchRequest>(request)), ct)),
            ["getAncestors"] = new(
                "ancestors",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _tree.GetAncestors(JsonRpcParams.Deserialize<NodeRef>(request)), ct)),
            ["getProps"] = new(
                "props",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _properties.GetProps(JsonRpcParams.Deserialize<PropsRequest>(request)), ct)),
            ["setProp"] = new(
                "set-prop",
                true,
                (request, ct) => RunObserved<SetPropRequest, SetPropResult>(
                    request,
                    r => r.Observe,
                    r => r.Ref,
                    r => _properties.SetProp(r),
                    (result, digest, snapshot) => result with { Digest = digest, Snapshot = snapshot },
                    ct)),
            ["getStyles"] = capabilities.StyleDiagnostics
                ? new MethodEntry(
                    "styles",
                    true,
                    (request, ct) => RunOnUiThread<object?>(() => _styles.GetStyles(JsonRpcParams.Deserialize<NodeRef>(request)), ct))
                : Disabled("styles"),
            ["getResources"] = new(
                "resources",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _resources.GetResources(JsonRpcParams.Deserialize<ResourcesRequest>(request)), ct)),
            ["screenshot"] = new(
                "screenshot",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _screenshots.Capture(JsonRpcParams.Deserialize<ScreenshotRequest>(request)), ct)),
            ["pseudoClass"] = new(
                "pseudo-class",
                true,
                (request, ct) => RunObserved<PseudoClassRequest, PseudoClassResult>(
                    request,
                    r => r.Observe,
                    r => r.Ref,
                    r => _pseudoClasses.Set(r),
                    (result, digest, snapshot) => result with { Digest = digest, Snapshot = snapshot },
                    ct)),
            ["input"] = new(
                "input",
                true,
                (request, ct) => RunObservedAsync<InputRequest, InputResult>(
                    request,
                    r => r.Observe,
                    r => r.Ref,
                    r => _input.InputAsync(r),
                    (result, digest, snapshot) => result with { Digest = digest, Snapshot = snapshot },
                    ct)),
            ["invokeAction"] = new(
                "action",
                true,
                (request, ct) => RunObserved<ActionRequest, ActionResult>(
                    request,
                    r => r.Observe,
                    r => r.Ref,
                    r => _actions.InvokeAction(r),
                    (result, digest, snapshot) => result with { Digest = digest, Snapshot = snapshot },
                    ct)),
            ["getAssets"] = new(
                "assets",
                true,
                (request, ct) => RunOnUiThread<object?>(() => _assets.GetAssets(), ct)),
            ["openAsset"] = new(
                "open-asset",
                true,
                (request, ct) => RunOnUiThread<object?>(
                    () => _assets.OpenAsset(JsonRpcParams.Deserialize<OpenAssetRequest>(request)), ct)),
        };
    }

    /// <summary>Supplies the <c>getCapabilities</c> result document.</summary>
    public CapabilitiesDto BuildCapabilities()
    {
        // Capabilities are read again here for the version and raw-input flag. The getStyles flag
        // in the table was still fixed at construction.
        CompatCapabilities capabilities = _compat.Capabilities;
        Dictionary<string, bool> tools = BuildTools(capabilities);

        return new CapabilitiesDto(
            Product: "XamlMcp.Avalonia",
            // Reuse the single-sourced assembly informational version rather than hardcoding it here.
            ProductVersion: typeof(InspectorService).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "0.0.0",
            ProtocolVersion: 1,
            FrameworkId: "avalonia",
            FrameworkVersion: capabilities.AvaloniaVersion,
            Tools: tools);
    }

    /// <summary>
    /// Starts from each table entry's capability key and flag, then adds fixed feature flags that
    /// have no method of their own.
    /// </summary>
    private Dictionary<string, bool> BuildTools(CompatCapabilities compatCapabilities)
    {
        Dictionary<string, bool> tools = new();
        foreach (MethodEntry entry in _methods.Values)
        {
            // A disabled getStyles still appears here as "styles" set to false, so clients see the
            // capability as absent rather than never hearing of it.
            tools[entry.CapabilityKey] = entry.Enabled;
        }

        tools["search.styleClass"] = true;
        tools["search.pseudoClass"] = true;
        // Raw input is reported from the compat layer, separately from the "input" method entry.
        tools["input-raw"] = compatCapabilities.RawInput;
        // Copies the flag just written for the "input" key by the loop above, so it must run after
        // that loop.
        tools["input-routed"] = tools["input"];
        tools["action.command"] = true;
        tools["observe"] = true;
        return tools;
    }

    /// <inheritdoc />
    public Task<object?> HandleAsync(JsonRpcRequest request, CancellationToken cancellationToken)
    {
        // Capability discovery is answered without touching the UI thread, so a client can learn the
        // capability set even while the window is busy or not yet open.
        if (request.Method == "getCapabilities")
        {
            return Task.FromResult<object?>(BuildCapabilities());
        }

        // Any name other than getCapabilities must be in the table, or the request ends in
        // MethodNotFound below.
        if (_methods.TryGetValue(request.Method, out MethodEntry? entry))
        {
            // Checking the flag first means the null handler of a disabled entry is never called.
            if (!entry.Enabled)
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.UnsupportedCapability,
                    $"Capability '{entry.CapabilityKey}' is unavailable.");
            }

            // The task is returned as is, so errors raised on the UI thread reach the caller
            // through this task.
            return entry.Handler(request, cancellationToken);
        }

        throw new InspectorRpcException(InspectorErrorCode.MethodNotFound, $"Unknown method '{request.Method}'.");
    }

    /// <summary>
    /// The handler is left null on purpose, because HandleAsync rejects disabled entries before it
    /// would call one.
    /// </summary>
    private static MethodEntry Disabled(string capabilityKey) => new(capabilityKey, false, Handler: null!);

    /// <summary>
    /// The single submit point for UI-thread work.
    /// </summary>
    private Task<T> RunOnUiThread<T>(Func<T> operation, CancellationToken cancellationToken) =>
        _dispatcher.RunAsync(operation, cancellationToken: cancellationToken);

    /// <summary>
    /// Adapts a synchronous mutation to the async observed path by wrapping its result in a
    /// completed task.
    /// </summary>
    private Task<object?> RunObserved<TRequest, TResult>(
        JsonRpcRequest request,
        Func<TRequest, ObserveOptionsDto?> observe,
        Func<TRequest, NodeRef?> scope,
        Func<TRequest, TResult> mutate,
        Func<TResult, ChangeDigestDto, ObservedSnapshotDto, TResult> attach,
        CancellationToken cancellationToken)
        where TRequest : new()
    {
        return RunObservedAsync(
            request,
            observe,
            scope,
            r => Task.FromResult(mutate(r)),
            attach,
            cancellationToken);
    }

    private Task<object?> RunObservedAsync<TRequest, TResult>(
        JsonRpcRequest request,
        Func<TRequest, ObserveOptionsDto?> observe,
        Func<TRequest, NodeRef?> scope,
        Func<TRequest, Task<TResult>> mutate,
        Func<TResult, ChangeDigestDto, ObservedSnapshotDto, TResult> attach,
        CancellationToken cancellationToken)
        where TRequest : new()
    {
        // Unlike the read-only handlers, parsing happens here on the caller's thread, before
        // dispatch. Because neither this method nor HandleAsync is async, a parse exception comes
        // straight out of HandleAsync instead of faulting the task.
        var typed = JsonRpcParams.Deserialize<TRequest>(request);
        var options = observe(typed);
        // The observed command gets extra time for its settle window. For example, an effective
        // settle of 500 ms yields DefaultTimeout plus 0.5 seconds.
        TimeSpan commandTimeout = UiDispatcher.DefaultTimeout
            + TimeSpan.FromMilliseconds(ProtocolObserveRules.EffectiveSettleMs(options));

        return _dispatcher.RunAsync<object?>(
            async () =>
            {
                // ConfigureAwait(true) keeps the continuation on the dispatcher's context, so
                // attach also runs on the UI thread.
                var (result, digest, snapshot) = await _observation.RunObservedAsync(
                    options,
                    scope(typed),
                    () => mutate(typed)).ConfigureAwait(true);
                // attach writes the digest and snapshot into the typed result, for example through
                // a record `with` expression. The boxed record becomes the RPC result.
                return attach(result, digest, snapshot);
            },
            commandTimeout,
            cancellationToken);
    }

    /// <summary>
    /// Enabled is false only for entries made by Disabled, and Handler is null only in those
    /// entries.
    /// </summary>
    private sealed record MethodEntry(
        string CapabilityKey,
        bool Enabled,
        Func<JsonRpcRequest, CancellationToken, Task<object?>> Handler);
}
