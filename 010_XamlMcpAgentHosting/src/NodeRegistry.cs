using System.Runtime.CompilerServices;
using XamlMcp.Protocol;
using XamlMcp.Protocol.JsonRpc;

namespace XamlMcp.Agent.Hosting;

/// <summary>
/// Hands out the node ids of one snapshot and resolves <see cref="NodeRef"/>s back to live
/// nodes. Each <see cref="BeginSnapshot"/> starts a new generation and forgets the ids of the
/// previous one, so a ref is only good for the snapshot that issued it. Nodes are held weakly:
/// a ref never keeps a closed window alive.
/// </summary>
public class NodeRegistry<T> where T : class
{
    private readonly object _gate = new();
    private List<WeakReference<T>> _nodes = new();
    private ConditionalWeakTable<T, StrongBox<int>> _ids = new();
    private long _snapshotId;

    /// <summary>The generation current refs belong to; 0 before the first snapshot.</summary>
    public long CurrentSnapshotId
    {
        get
        {
            lock (_gate)
            {
                return _snapshotId;
            }
        }
    }

    /// <summary>Starts a new snapshot; refs of earlier snapshots become stale.</summary>
    public long BeginSnapshot()
    {
        lock (_gate)
        {
            _nodes = new List<WeakReference<T>>();
            _ids = new ConditionalWeakTable<T, StrongBox<int>>();
            return ++_snapshotId;
        }
    }

    /// <summary>
    /// The node's id in the current snapshot; a node recorded twice keeps its first id. Ids start
    /// at 1.
    /// </summary>
    public int Record(T node)
    {
        ArgumentNullException.ThrowIfNull(node);
        lock (_gate)
        {
            if (_ids.TryGetValue(node, out StrongBox<int>? existing))
            {
                return existing.Value;
            }

            _nodes.Add(new WeakReference<T>(node));
            int id = _nodes.Count;
            _ids.Add(node, new StrongBox<int>(id));
            return id;
        }
    }

    /// <summary>
    /// The live node a ref names.
    /// </summary>
    /// <exception cref="InspectorRpcException">
    /// <see cref="InspectorErrorCode.InvalidParams"/> for a missing ref,
    /// <see cref="InspectorErrorCode.StaleSnapshot"/> for a ref of another snapshot,
    /// <see cref="InspectorErrorCode.StaleNode"/> for an unknown id or a node that is gone.
    /// </exception>
    public T Resolve(NodeRef? nodeRef)
    {
        if (nodeRef is null)
        {
            throw new InspectorRpcException(InspectorErrorCode.InvalidParams, "A node ref is required.");
        }

        lock (_gate)
        {
            if (nodeRef.SnapshotId != _snapshotId)
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.StaleSnapshot,
                    $"Ref is from snapshot {nodeRef.SnapshotId} but the current snapshot is {_snapshotId}; query the tree again.");
            }

            if (nodeRef.NodeId < 1 || nodeRef.NodeId > _nodes.Count
                || !_nodes[nodeRef.NodeId - 1].TryGetTarget(out T? node))
            {
                throw new InspectorRpcException(
                    InspectorErrorCode.StaleNode,
                    $"Node {nodeRef.NodeId} is not known in snapshot {_snapshotId} or no longer exists.");
            }

            return node;
        }
    }
}
