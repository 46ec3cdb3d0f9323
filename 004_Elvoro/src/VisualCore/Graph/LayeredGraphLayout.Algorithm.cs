/*
 * Computes a left-to-right layered drawing of a directed graph. Nodes get integer layers by
 * longest path, and edges spanning several layers are split into chains of virtual waypoint nodes.
 * Each layer is then reordered by median sweeps, and vertical centres are refined by averaging
 * sweeps. Compute runs these steps in order over one WorkGraph, whose parallel lists hold real
 * nodes as ids 0 to count-1 followed by virtual ones. The helpers change that shared state and the
 * per-layer id lists in place, so each layer they visit sees positions already updated for earlier
 * layers.
 */
using System;
using System.Collections.Generic;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.VisualCore.Graph;

/// <summary>
/// Sugiyama-style layered layout. A deterministic, pure function: same input,
/// same result, no randomness and no insertion-order reliance. Acyclic input is
/// assumed; a defensive layering also drains any residual cycle rather than
/// looping or dropping nodes.
/// </summary>
public static partial class LayeredGraphLayout
{
    public static LayeredLayoutResult<TKey> Compute<TKey>(
        IReadOnlyList<LayeredNode<TKey>> nodes,
        IReadOnlyList<LayeredEdge<TKey>> edges,
        LayeredLayoutOptions? options = null)
    {
        var opt = options ?? new LayeredLayoutOptions();
        int realCount = nodes.Count;
        if (realCount == 0)
        {
            // With no nodes every edge is ignored, and the result has no placements, no routes and
            // a zero rectangle.
            return new LayeredLayoutResult<TKey>(
                new Dictionary<TKey, NodePlacement>(),
                Array.Empty<EdgeRoute<TKey>>(),
                new RectD(0, 0, 0, 0));
        }

        var indexByKey = new Dictionary<TKey, int>(realCount);
        for (int i = 0; i < realCount; i++)
        {
            // Real node ids are input indices. If a key repeats, the later index wins, so edges
            // and the final placement for that key refer to the last node with it.
            indexByKey[nodes[i].Key] = i;
        }

        var outAdj = new List<int>[realCount];
        var inAdj = new List<int>[realCount];
        for (int i = 0; i < realCount; i++)
        {
            outAdj[i] = new List<int>();
            inAdj[i] = new List<int>();
        }

        // Connected (From, To) pairs in input order, without self-edges.
        var connections = new List<(int From, int To, int EdgeIndex)>(edges.Count);
        for (int e = 0; e < edges.Count; e++)
        {
            // Edges whose endpoints are not among the nodes, and self-edges, are skipped silently.
            // Parallel edges are kept, and each one gets its own route and its own waypoints.
            if (!indexByKey.TryGetValue(edges[e].From, out int f)
                || !indexByKey.TryGetValue(edges[e].To, out int t)
                || f == t)
            {
                continue;
            }

            outAdj[f].Add(t);
            inAdj[t].Add(f);
            connections.Add((f, t, e));
        }

        // 1. Layer assignment by longest path from the roots.
        int[] layers = AssignLayers(realCount, outAdj, inAdj);
        int maxLayer = 0;
        for (int i = 0; i < realCount; i++)
        {
            maxLayer = Math.Max(maxLayer, layers[i]);
        }

        // 2. Terminal nodes align to the last layer (symmetry with the left-to-right
        //    relations renderer, which right-aligns them).
        if (opt.AlignTerminalNodesToLastLayer)
        {
            for (int i = 0; i < realCount; i++)
            {
                if (nodes[i].IsTerminal)
                {
                    // The terminal node's layer is also what its placement reports. Moving it can
                    // leave an outgoing edge pointing to an equal or lower layer, which the chain
                    // building below handles by stepping with the sign of the span.
                    layers[i] = maxLayer;
                }
            }
        }

        var work = new WorkGraph(realCount, opt);
        for (int i = 0; i < realCount; i++)
        {
            work.SetReal(i, layers[i], nodes[i].Width, nodes[i].Height);
        }

        // 3. Build the routing graph: insert dummy waypoints so an edge spanning
        //    several layers becomes a chain across every layer it crosses. This is
        //    what makes corridor and fan-out routing visible instead of one chord.
        var chains = new List<int>[connections.Count];
        for (int c = 0; c < connections.Count; c++)
        {
            (int from, int to, _) = connections[c];
            var chain = new List<int> { from };
            int span = layers[to] - layers[from];

            // Example: from layer 1 to layer 4 gives span 3 and step +1, adding waypoints at
            // layers 2 and 3, so the chain is [from, w2, w3, to]. A span of 4 to 1 adds them at 3
            // and then 2. Spans of 0 or ±1 connect directly.
            if (Math.Abs(span) > 1)
            {
                int step = Math.Sign(span);
                int previous = from;
                int layer = layers[from] + step;
                while (layer != layers[to])
                {
                    int dummy = work.AddVirtual(layer);
                    work.Connect(previous, dummy);
                    chain.Add(dummy);
                    previous = dummy;
                    layer += step;
                }

                work.Connect(previous, to);
            }
            else
            {
                work.Connect(from, to);
            }

            chain.Add(to);
            chains[c] = chain;
        }

        // 4 & 5. Group by layer, reduce crossings, assign coordinates.
        List<int>[] layerOrder = work.GroupByLayer(maxLayer);
        // When input order is preserved, each layer keeps id order: real nodes by input index,
        // then waypoints in creation order.
        if (!opt.PreserveInputOrder)
        {
            ReduceCrossings(work, layerOrder, opt.CrossingSweeps);
        }

        AssignCoordinates(work, layerOrder, opt);

        // 6. Results. Ranks and bounds come from the real nodes only; the
        //    frontend's autofit must ignore the dummy waypoints.
        var placements = new Dictionary<TKey, NodePlacement>(realCount);
        RectD? bounds = null;
        for (int i = 0; i < realCount; i++)
        {
            PointD center = work.Center(i);
            placements[nodes[i].Key] = new NodePlacement(center, nodes[i].Width, nodes[i].Height, layers[i]);
            RectD box = RectD.FromCenter(center, nodes[i].Width, nodes[i].Height);
            // realCount is at least one here, so the first iteration always sets bounds. Waypoints
            // are left out so their positions cannot widen the box.
            bounds = bounds is null ? box : bounds.Value.Union(box);
        }

        var routes = new List<EdgeRoute<TKey>>(connections.Count);
        for (int c = 0; c < connections.Count; c++)
        {
            (int from, int to, _) = connections[c];
            List<int> chain = chains[c];
            var points = new PointD[chain.Count];
            for (int i = 0; i < chain.Count; i++)
            {
                // Waypoint centres become the bend points of the route, so a route has one point
                // per layer it crosses, endpoints included.
                points[i] = work.Center(chain[i]);
            }

            routes.Add(new EdgeRoute<TKey>(nodes[from].Key, nodes[to].Key, points));
        }

        return new LayeredLayoutResult<TKey>(placements, routes, bounds ?? new RectD(0, 0, 0, 0));
    }

    /// <summary>Longest-path layering via Kahn's topological sort.</summary>
    private static int[] AssignLayers(int n, List<int>[] outAdj, List<int>[] inAdj)
    {
        // Parallel edges count once each, so a node becomes ready only after every incoming edge
        // has been processed.
        var indegree = new int[n];
        for (int i = 0; i < n; i++)
        {
            indegree[i] = inAdj[i].Count;
        }

        var queue = new Queue<int>();
        for (int i = 0; i < n; i++)
        {
            if (indegree[i] == 0)
            {
                queue.Enqueue(i);
            }
        }

        var order = new List<int>(n);
        var visited = new bool[n];
        while (queue.Count > 0)
        {
            int node = queue.Dequeue();
            order.Add(node);
            visited[node] = true;

            foreach (int next in outAdj[node])
            {
                if (--indegree[next] == 0)
                {
                    queue.Enqueue(next);
                }
            }
        }

        // Drain anything Kahn could not reach, cycle members included, rather than
        // depending on the caller having validated acyclicity.
        for (int i = 0; i < n; i++)
        {
            // Nodes on a cycle, or downstream of one, never reach indegree zero. They are appended
            // in index order and so still receive a layer.
            if (!visited[i])
            {
                order.Add(i);
            }
        }

        var layers = new int[n];
        // For the acyclic part, each node's layer is final before it is propagated, giving the
        // longest-path distance from a root. Example: with edges a→b, a→c and c→b, the order is a,
        // c, b and the layers are 0, 1, 2.
        foreach (int node in order)
        {
            foreach (int next in outAdj[node])
            {
                layers[next] = Math.Max(layers[next], layers[node] + 1);
            }
        }

        return layers;
    }

    /// <summary>
    /// Iterative median sweeps: downward (order by median of predecessors) and
    /// upward (order by median of successors). Deterministic so a retained layout
    /// stays tidy across refreshes; ties fall back to the previous position.
    /// </summary>
    private static void ReduceCrossings(WorkGraph work, List<int>[] layers, int sweeps)
    {
        // A non-positive sweep count leaves the grouping order unchanged. Each sweep first orders
        // layers 1 upward by predecessors, then orders layers from the second-last downward by
        // successors.
        for (int sweep = 0; sweep < sweeps; sweep++)
        {
            for (int l = 1; l < layers.Length; l++)
            {
                OrderLayer(work, layers, l, useIncoming: true);
            }

            for (int l = layers.Length - 2; l >= 0; l--)
            {
                OrderLayer(work, layers, l, useIncoming: false);
            }
        }
    }

    private static void OrderLayer(WorkGraph work, List<int>[] layers, int l, bool useIncoming)
    {
        List<int> current = layers[l];
        // The fallback is the node's current slot. Slots are unique within a layer, so the
        // comparison is a total order, and the unstable Array.Sort still gives a deterministic
        // result.
        var keyed = new (int Id, double Median, int Fallback)[current.Count];
        for (int i = 0; i < current.Count; i++)
        {
            int node = current[i];
            IReadOnlyList<int> refs = useIncoming ? work.In(node) : work.Out(node);
            keyed[i] = (node, Median(refs, work, work.Pos(node)), work.Pos(node));
        }

        Array.Sort(keyed, (a, b) =>
        {
            int byMedian = a.Median.CompareTo(b.Median);
            return byMedian != 0 ? byMedian : a.Fallback.CompareTo(b.Fallback);
        });

        // Positions are written back right away, so the next layer in the sweep takes its medians
        // from this new order.
        for (int i = 0; i < keyed.Length; i++)
        {
            current[i] = keyed[i].Id;
            work.SetPos(keyed[i].Id, i);
        }
    }

    private static double Median(IReadOnlyList<int> neighbours, WorkGraph work, double fallback)
    {
        if (neighbours.Count == 0)
        {
            // A node with no neighbours in the sweep direction keeps its own current slot as its
            // sort key.
            return fallback;
        }

        var ranks = new double[neighbours.Count];
        for (int i = 0; i < neighbours.Count; i++)
        {
            ranks[i] = work.Pos(neighbours[i]);
        }

        Array.Sort(ranks);
        int mid = ranks.Length / 2;
        // Example: neighbour slots [0, 2, 3] give 2, and [1, 4] give 2.5.
        return ranks.Length % 2 == 1 ? ranks[mid] : (ranks[mid - 1] + ranks[mid]) / 2.0;
    }

    /// <summary>
    /// Packs every layer at minimum spacing, then iteratively pulls each node to
    /// the mean of its neighbours' positions and separates overlaps. The pull
    /// direction alternates each sweep so drift does not settle one way.
    /// </summary>
    private static void AssignCoordinates(WorkGraph work, List<int>[] layers, LayeredLayoutOptions opt)
    {
        foreach (List<int> layer in layers)
        {
            double y = opt.PadY;
            for (int i = 0; i < layer.Count; i++)
            {
                int node = layer[i];
                if (i > 0)
                {
                    // Centres are stacked edge to edge with NodeSpacing between them. Example:
                    // PadY 10, heights 20 and 40 and spacing 8 give centres at 20 and 58.
                    y += work.Height(layer[i - 1]) / 2.0 + opt.NodeSpacing + work.Height(node) / 2.0;
                }
                else
                {
                    y += work.Height(node) / 2.0;
                }

                work.SetY(node, y);
            }
        }

        for (int pass = 0; pass < opt.CoordinateSweeps; pass++)
        {
            // Even passes go from layer 1 upward and pull nodes towards predecessors. Odd passes
            // go from the second-last layer downward and pull towards successors. With a single
            // layer, first equals end in both directions, so no pass changes anything.
            bool fromTop = pass % 2 == 0;
            int first = fromTop ? 1 : layers.Length - 2;
            int end = fromTop ? layers.Length : -1;
            int step = fromTop ? 1 : -1;

            for (int l = first; l != end; l += step)
            {
                List<int> current = layers[l];
                var target = new double[current.Count];
                for (int i = 0; i < current.Count; i++)
                {
                    int node = current[i];
                    IReadOnlyList<int> refs = fromTop ? work.In(node) : work.Out(node);
                    // A node with no neighbours in this direction targets its own current Y. This
                    // also keeps Average from dividing by zero.
                    target[i] = refs.Count == 0 ? work.Y(node) : Average(refs, work);
                }

                // The targets are indexed like the current layer order and are passed to Separate
                // together with the spacing.
                Separate(work, current, target, opt.NodeSpacing);
            }
        }
    }

    private static double Average(IReadOnlyList<int> nodes, WorkGraph work)
    {
        double sum = 0;
        for (int i = 0; i < nodes.Count; i++)
        {
            sum += work.Y(nodes[i]);
        }

        return sum / nodes.Count;
    }

    /// <summary>
    /// Holds state in parallel lists indexed by node id. Every list grows together in Append, so
    /// any id below the count is valid in all of them.
    /// </summary>
    private sealed class WorkGraph
    {
        private readonly LayeredLayoutOptions _opt;
        private readonly List<int> _layer;
        private readonly List<double> _width;
        private readonly List<double> _height;
        private readonly List<double> _y;
        private readonly List<int> _pos;
        private readonly List<List<int>> _out;
        private readonly List<List<int>> _in;

        public WorkGraph(int realCount, LayeredLayoutOptions opt)
        {
            _opt = opt;
            _layer = new List<int>(realCount);
            _width = new List<double>(realCount);
            _height = new List<double>(realCount);
            _y = new List<double>(realCount);
            _pos = new List<int>(realCount);
            _out = new List<List<int>>(realCount);
            _in = new List<List<int>>(realCount);

            for (int i = 0; i < realCount; i++)
            {
                // Real nodes get placeholder entries first so that their ids equal input indices.
                // SetReal fills in the actual values afterwards.
                Append(0, 0, 0);
            }
        }

        private int Append(int layer, double width, double height)
        {
            int id = _layer.Count;
            _layer.Add(layer);
            _width.Add(width);
            _height.Add(height);
            _y.Add(0);
            _pos.Add(0);
            _out.Add(new List<int>());
            _in.Add(new List<int>());
            return id;
        }

        public void SetReal(int id, int layer, double width, double height)
        {
            _layer[id] = layer;
            _width[id] = width;
            _height[id] = height;
        }

        /// <summary>
        /// Waypoints take their size from the options and are appended after all real nodes.
        /// </summary>
        public int AddVirtual(int layer) =>
            Append(layer, _opt.VirtualNodeWidth, _opt.VirtualNodeHeight);

        public void Connect(int from, int to)
        {
            _out[from].Add(to);
            _in[to].Add(from);
        }

        public List<int>[] GroupByLayer(int maxLayer)
        {
            var grouped = new List<int>[maxLayer + 1];
            for (int l = 0; l <= maxLayer; l++)
            {
                grouped[l] = new List<int>();
            }

            // Added in increasing id order, so each layer already starts in
            // creation order and ties keep a stable fallback.
            for (int id = 0; id < _layer.Count; id++)
            {
                // Every stored layer must lie in 0 to maxLayer, or this index is out of range.
                grouped[_layer[id]].Add(id);
            }

            for (int l = 0; l <= maxLayer; l++)
            {
                List<int> layer = grouped[l];
                for (int i = 0; i < layer.Count; i++)
                {
                    _pos[layer[i]] = i;
                }
            }

            return grouped;
        }

        public IReadOnlyList<int> Out(int id) => _out[id];
        public IReadOnlyList<int> In(int id) => _in[id];
        public double Height(int id) => _height[id];
        public int Pos(int id) => _pos[id];
        public void SetPos(int id, int pos) => _pos[id] = pos;
        public double Y(int id) => _y[id];
        public void SetY(int id, double y) => _y[id] = y;

        /// <summary>
        /// X depends only on the layer. Example: PadX 20 and LayerSpacing 100 put layer 2 at x =
        /// 220.
        /// </summary>
        public PointD Center(int id) => new(
            _opt.PadX + _layer[id] * _opt.LayerSpacing,
            _y[id]);
    }
}
