using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using XamlMcp.Avalonia.Nodes;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Avalonia.Observation;

/// <summary>
/// Capture-settle-diff orchestration. It fingerprints the tree, runs the mutation and
/// settles. Then it fingerprints again, drains the journal since the capture point and
/// diffs. Snapshot and pixel-hash variants ride the same settle.
/// </summary>
public sealed class ObservationService
{
    private readonly NodeRegistry _nodes;
    private readonly IRootsProvider _roots;
    private readonly TopLevelJournal _journal;
    private readonly XamlMcp.Avalonia.Nodes.TreeService _tree;

    public ObservationService(NodeRegistry nodes, IRootsProvider roots, TopLevelJournal journal, XamlMcp.Avalonia.Nodes.TreeService tree)
    {
        _nodes = nodes;
        _roots = roots;
        _journal = journal;
        _tree = tree;
    }

    /// <summary>
    /// Runs <paramref name="mutate"/> under capture-settle and returns its result plus the
    /// digest, and the scoped snapshot when one is requested. The settle is one short delay
    /// plus a <c>DispatcherPriority.Loaded</c> barrier. Roots are rendered only when pixel
    /// hashes are requested.
    /// </summary>
    public Task<(T Result, ChangeDigestDto Digest, ObservedSnapshotDto? Snapshot)>
        RunObservedAsync<T>(ObserveOptionsDto? options, NodeRef? scope, Func<T> mutate)
        => RunObservedAsync(options, scope, () => Task.FromResult(mutate()));

    public async Task<(T Result, ChangeDigestDto Digest, ObservedSnapshotDto? Snapshot)>
        RunObservedAsync<T>(ObserveOptionsDto? options, NodeRef? scope, Func<Task<T>> mutate)
    {
        var snapshotMode = options?.Snapshot ?? "none";
        // The snapshot option is validated before the disabled check, so a bad value fails even
        // when observation is off.
        if (snapshotMode is not ("none" or "targetSubtree" or "window"))
        {
            throw new InspectorRpcException(
                InspectorErrorCode.InvalidParams,
                $"Unknown observe snapshot option '{snapshotMode}'; expected none, targetSubtree or window.");
        }

        if (options is { Enabled: false })
        {
            // With observation disabled the mutation still runs, but no digest or snapshot is
            // produced.
            return (await mutate(), null, null);
        }

        // The scope is resolved before the mutation, so a node the mutation removes still serves
        // as the snapshot root.
        var scopeObject = snapshotMode != "none" && scope is { } scopeRef
            ? _nodes.Resolve(scopeRef)
            : null;
        var settleMs = ProtocolObserveRules.EffectiveSettleMs(options);

        var beforeRoots = _roots.GetRoots();
        // The fingerprint, pixel hashes and journal version must all be taken before the mutation,
        // or its own changes become the baseline.
        var before = TreeFingerprint.Capture(beforeRoots);
        Dictionary<TopLevel, string>? hashesBefore = options?.PixelHash ?? false ? HashRoots(beforeRoots) : null;
        var journalVersion = _journal.JournalVersion;

        var result = await mutate();

        await Task.Delay(settleMs);
        // Awaiting a Loaded-priority no-op lets layout and loaded handlers queued by the mutation
        // run before the after capture.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Loaded).GetTask();

        var afterRoots = _roots.GetRoots();
        var after = TreeFingerprint.Capture(afterRoots);
        var journalEntries = _journal.JournalSince(journalVersion);
        // The version delta counts every entry since capture, even if fewer were retained; it is
        // clamped to int range.
        var journalTotal = (int)Math.Min(_journal.JournalVersion - journalVersion, int.MaxValue);

        IReadOnlyList<string>? renderChanged = null;
        if (hashesBefore != null)
        {
            var changed = new List<string>();
            var hashesAfter = HashRoots(afterRoots);
            foreach (var (root, hash) in hashesAfter)
            {
                // A root counts as changed if it is new or its hash differs; a root that failed to
                // render is treated as absent.
                if (!hashesBefore.TryGetValue(root, out var previous) || !string.Equals(previous, hash, StringComparison.Ordinal))
                {
                    changed.Add(Describe(root));
                }
            }

            // Roots present before but missing after, such as closed windows, are also reported as
            // render changes.
            foreach (var root in hashesBefore.Keys)
            {
                if (!hashesAfter.ContainsKey(root))
                {
                    changed.Add(Describe(root));
                }
            }

            renderChanged = changed;
        }

        var digest = ChangeDiff.Diff(before, after, journalEntries, journalTotal, renderChanged, settleMs);

        ObservedSnapshotDto? snapshot = null;
        if (snapshotMode != "none")
        {
            AvaloniaObject? snapshotRoot;
            if (snapshotMode == "targetSubtree" && scopeObject != null)
            {
                snapshotRoot = scopeObject;
            }
            else
            {
                // Window mode, or a target subtree without a scope, falls back to the scope's top
                // level, then to the first root.
                snapshotRoot = scopeObject is Visual visual ? TopLevel.GetTopLevel(visual) : null;
                snapshotRoot ??= afterRoots.FirstOrDefault() ?? throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "No roots available for the scoped snapshot.");
            }

            // The snapshot is capped at 500 nodes.
            snapshot = new ObservedSnapshotDto(_tree.SnapshotSubtree(snapshotRoot, 500));
        }

        return (result, digest, snapshot);
    }

    /// <summary>
    /// Renders each root and SHA256-hashes the PNG bytes. It renders in memory and touches
    /// no file. Only the hash crosses the wire, never the pixels.
    /// </summary>
    private static Dictionary<TopLevel, string> HashRoots(IReadOnlyList<TopLevel> topLevels)
    {
        // Reference equality keys each top level by identity, so overridden Equals cannot merge
        // two windows.
        var hashes = new Dictionary<TopLevel, string>(ReferenceEqualityComparer.Instance);
        foreach (var topLevel in topLevels)
        {
            // A single unrenderable root is skipped for this observation rather than
            // failing the whole mutation. The digest's remaining fields are still accurate.
            try
            {
                var scaling = topLevel.RenderScaling;
                // Roots with no renderable pixel size, such as zero-sized ones, are skipped and
                // get no hash.
                if (!PngRender.TryGetRenderPixelSize(topLevel.Bounds.Size, scaling, out _))
                {
                    continue;
                }

                using var bitmap = PngRender.RenderToPngBitmap(topLevel, scaling);
                using var stream = new MemoryStream();
                PngRender.SavePng(bitmap, stream);
                // GetBuffer avoids a copy but may be longer than the data, so only the written
                // length is hashed.
                hashes[topLevel] = Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, (int)stream.Length)));
            }
            catch (Exception error)
            {
                System.Diagnostics.Trace.WriteLine($"pixelHash: skipping {Describe(topLevel)}: {error.GetType().Name}");
            }
        }

        return hashes;
    }

    private static string Describe(TopLevel topLevel)
        => string.IsNullOrEmpty(topLevel.Name) ? topLevel.GetType().Name : topLevel.GetType().Name + "#" + topLevel.Name;
}
