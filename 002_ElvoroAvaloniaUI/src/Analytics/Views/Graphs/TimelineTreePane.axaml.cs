/*
 * Draws a nested timeline tree of cards, connectors and outcome pills on a pannable chart canvas,
 * and routes pointer input according to one of three modes. Each rebuild asks
 * TimelineTreeBatchBuilder for a render batch and sends it to ContentVisual. It also copies world
 * rectangles and ordinals into the hit lists that the hover, press, click and highlight code later
 * search. A press records what was hit and arms a click; HandleClick then calls the node-picker
 * callback, toggles a route-preview pick, opens an outcome flyout, or selects a node or connector.
 * The mode comes from shared fields: a set _nodeActivated means picker mode, a route-preview graph
 * without it means route preview, and otherwise plain selection applies. Every visual state is
 * sent as ChartEffectsMsg or TreeHighlightMsg messages keyed by batch ordinal.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Elvoro.AvaloniaUI.Analytics.Canvas;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Graph;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Analytics.Timelines;
using Elvoro.VisualCore.Graph;

namespace Elvoro.AvaloniaUI.Analytics.Views.Graphs;

/// <summary>Nested timeline tree: cards from the canonical focus/choice play tree.</summary>
public partial class TimelineTreePane : ChartPaneControl<TimelinePaneViewModel>
{
    // A connector's selection highlight: full opacity over the stroke's own color.
    private static readonly ItemEffectSpec EdgeSelectionSpec =
        new(ScaleFromCenter: 1.0, ItemOpacity: 1.0);

    /// <summary>
    /// One hit record per drawn node, refilled on each rebuild in batch order. The hit tests scan
    /// it from the end, so where rectangles overlap the later entry wins.
    /// </summary>
    private readonly List<(int Ordinal, Guid Id, Elvoro.VisualCore.Geometry.Rect Rect, string Concept)> _nodeHits = [];
    /// <summary>
    /// Holds only connectors whose placement has a label rectangle. The Label slot receives the
    /// "from → to" concept text and the Tooltip slot receives the edge's Reason.
    /// </summary>
    private readonly List<(int Ordinal, Guid Id, Elvoro.VisualCore.Geometry.Rect Rect, string Label, string Tooltip)> _edgeLabelHits = [];
    /// <summary>
    /// Holds every connector in the batch, labelled or not, with its end ids. Highlight code lights
    /// an edge when both of its ends are in the lit set.
    /// </summary>
    private readonly List<(int Ordinal, Guid Id, Guid FromId, Guid ToId)> _edgeOrdinals = [];
    private readonly List<TimelineTreeOutcomePlacement> _outcomeHits = [];
    /// <summary>
    /// When non-null the pane is in node-picker mode: node clicks go to this callback and plain
    /// selection is bypassed.
    /// </summary>
    private Action<Guid>? _nodeActivated;
    /// <summary>
    /// Supplies each node's hover text in picker mode. An empty result makes that node unpressable
    /// and shows no tooltip for it.
    /// </summary>
    private Func<Guid, string>? _nodeInteractionLabel;
    /// <summary>
    /// Null means picker mode sends no highlight (TreeHighlightMsg(null)); a set lights those nodes
    /// and the edges between them.
    /// </summary>
    private IReadOnlySet<Guid>? _externallyLitNodeIds;
    private IReadOnlySet<Guid> _externallySelectedNodeIds = new HashSet<Guid>();
    private RootedFocusGraph? _routePreviewGraph;
    /// <summary>
    /// Maps each fork option's focus id to the focus id of its fork source. It is used to find
    /// sibling picks and the source→option edge to test for compatibility.
    /// </summary>
    private IReadOnlyDictionary<Guid, Guid> _routePreviewSourceByOptionId =
        new Dictionary<Guid, Guid>();
    /// <summary>
    /// Picks made while not showing all threads: at most one option per fork source.
    /// </summary>
    private readonly HashSet<Guid> _routePreviewChoicePicks = new();
    /// <summary>
    /// Picks made while showing all threads: any compatible focus, with no per-fork limit.
    /// </summary>
    private readonly HashSet<Guid> _routePreviewFocusPicks = new();
    /// <summary>
    /// Starts empty and is replaced by FocusDecisionFilter each time the picks or the graph change.
    /// </summary>
    private FocusRouteCompatibility _routePreviewCompatibility = new(new HashSet<Guid>(), new HashSet<FocusRouteEdge>());
    /// <summary>
    /// Picker mode takes precedence, so route preview applies only while no picker callback is set.
    /// </summary>
    private bool IsRoutePreview => _nodeActivated is null && _routePreviewGraph is not null;
    /// <summary>
    /// Set once the camera has been framed. It is reset on detach, when ShowAllThreads or
    /// RequestedFrameFocusIds change, and when a rebuild has no nodes, so the next ready camera
    /// frames again.
    /// </summary>
    private bool _autoFitApplied;
    private TimelineTreeNodePresentation _nodePresentation;
    private Guid? _hoveredNodeId;
    private Guid? _hoveredEdgeId;
    /// <summary>
    /// The press fields are written by DispatchLeftPress and consumed by HandleClick. A click with
    /// _pressKind None is ignored.
    /// </summary>
    private int _pressClickCount;
    private HitKind _pressKind = HitKind.None;
    private Guid _pressId;
    private int _pressOrdinal;
    private Guid? _selectedNodeId;
    private Guid? _selectedEdgeId;
    private Flyout? _outcomeFlyout;
    /// <summary>
    /// Set only when the press landed on an outcome pill; it is cleared at the start of each press.
    /// </summary>
    private TimelineTreeOutcomePlacement? _pressOutcome;
    /// <summary>
    /// The bounds of the requested frame focus ids. The initial fit prefers this over the full
    /// content rect.
    /// </summary>
    private Elvoro.VisualCore.Geometry.Rect? _requestedFrameRect;
    /// <summary>
    /// Bounds of the whole batch, used by FitToContent and as the initial-fit fallback.
    /// </summary>
    private Elvoro.VisualCore.Geometry.Rect _worldContentRect;

    /// <summary>
    /// The base receives a factory for the TimelineTree content visual and is told the pane is
    /// interactive.
    /// </summary>
    public TimelineTreePane()
        : base(() => new TimelineTree(), interactive: true)
    {
        InitializeComponent();
        // BuildLayers must run after InitializeComponent because it looks up RootCanvas from the
        // loaded XAML.
        BuildLayers();
    }

    // Node selection is a white stroke over the card.
    private ItemEffectSpec NodeSelectionSpec() => new(
        Overlay: null,
        BorderColor: RgbaColorAdapter.ToRgbaColor(Avalonia.Media.Colors.White),
        BorderWidth: 2.0,
        GlowBlur: _nodePresentation == TimelineTreeNodePresentation.ConnectorChip ? 6.0 : 10.0);

    /// <summary>
    /// Raised with the kind and id when a node or connector becomes selected, and with None and
    /// Guid.Empty when the selection clears.
    /// </summary>
    internal event Action<TimelineSelectionKind, Guid>? SelectionChanged;

    /// <summary>
    /// Enters picker mode. The plain selection is cleared first, which raises
    /// SelectionChanged(None) if something was selected. The stored external lit and selected sets
    /// are then pushed.
    /// </summary>
    internal void UseNodePicker(Func<Guid, string> interactionLabel, Action<Guid> nodeActivated)
    {
        ArgumentNullException.ThrowIfNull(interactionLabel);
        ArgumentNullException.ThrowIfNull(nodeActivated);
        // Picker mode has no own selection, so a leftover plain-selection stroke would otherwise
        // remain on screen.
        ClearSelection();
        _nodeInteractionLabel = interactionLabel;
        _nodeActivated = nodeActivated;
        PushNodePickerState();
    }

    /// <summary>
    /// Leaves picker mode by dropping the callbacks and external sets and blanking the selection
    /// and highlight visuals. The earlier plain selection is not restored, because UseNodePicker
    /// cleared it.
    /// </summary>
    internal void ClearNodePicker()
    {
        ClearHover();
        _nodeInteractionLabel = null;
        _nodeActivated = null;
        _externallyLitNodeIds = null;
        _externallySelectedNodeIds = new HashSet<Guid>();
        ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
        ContentVisual.Send(new TreeHighlightMsg(null));
    }

    /// <summary>
    /// Stores the sets supplied by the picker's owner. PushNodePickerState returns without sending
    /// when picker mode is off, so a call outside picker mode only stores the sets.
    /// </summary>
    internal void ApplyNodePickerState(
        IReadOnlySet<Guid>? litNodeIds,
        IReadOnlySet<Guid> selectedNodeIds)
    {
        ArgumentNullException.ThrowIfNull(selectedNodeIds);
        _externallyLitNodeIds = litNodeIds;
        _externallySelectedNodeIds = selectedNodeIds;
        PushNodePickerState();
    }

    private void BuildLayers()
    {
        // The null-forgiving operator relies on the XAML declaring a Canvas named RootCanvas.
        var canvas = this.FindControl<Avalonia.Controls.Canvas>("RootCanvas")!;
        ComposeChartLayers(canvas);
    }

    /// <summary>
    /// Wires the base's click and hover hooks and the full-sync callback to this view model. The
    /// requested full sync then runs RefreshCompositor for the first build.
    /// </summary>
    protected override void OnViewModelAttached(TimelinePaneViewModel vm)
    {
        PushCamera(vm.Camera);

        // Interactions land on the gestures the control already owns.
        ContentLayer.Click = HandleClick;
        Hover = HandleHover;
        ContentVisual.FullSync = () => RefreshCompositor(vm);
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
        ContentVisual.RequestFullSync();
    }

    /// <summary>
    /// Undoes each hook set on attach and resets fit, flyout, hover, selection and route picks.
    /// Route preview is cleared without sending messages.
    /// </summary>
    protected override void OnViewModelDetached(TimelinePaneViewModel vm)
    {
        ContentLayer.Click = null;
        Hover = null;
        ContentVisual.FullSync = null;
        CameraOverlay.ViewCommands = null;
        _autoFitApplied = false;
        _requestedFrameRect = null;
        CloseOutcomeFlyout();
        ClearHover();
        ClearSelection();
        ClearRoutePreview(sendMessages: false);
    }

    /// <summary>
    /// Every property change rebuilds the batch; only these two properties also re-arm the auto-fit
    /// so the new content is framed.
    /// </summary>
    protected override void OnViewModelPropertyChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TimelinePaneViewModel.ShowAllThreads)
            or nameof(TimelinePaneViewModel.RequestedFrameFocusIds))
        {
            _autoFitApplied = false;
        }

        if (PaneViewModel is { } vm)
        {
            RefreshCompositor(vm);
        }
    }

    /// <summary>
    /// A camera change, for example the viewport first getting a size, gives the pending auto-fit
    /// another chance.
    /// </summary>
    protected override void OnCameraChanged() => FitOnFirstReady();

    /// <summary>
    /// Clears the hit lists and refills them from the new batch, so hit tests never see ordinals
    /// from an older batch. The open flyout is closed because its placement may no longer exist.
    /// </summary>
    private void RefreshCompositor(TimelinePaneViewModel vm)
    {
        _nodeHits.Clear();
        _edgeOrdinals.Clear();
        _edgeLabelHits.Clear();
        _outcomeHits.Clear();
        CloseOutcomeFlyout();

        // Without data an empty model is drawn, so hit lists end empty and the node presentation
        // falls back to FocusCard.
        var model = vm.TimelineTreeData ?? new TimelineTreeData(
            ImmutableArray<TimelineTreeNode>.Empty,
            ImmutableArray<TimelineTreeEdge>.Empty,
            false,
            TimelineTreeNodePresentation.FocusCard,
            true);
        _nodePresentation = model.NodePresentation;
        // The route-preview graph must be refreshed here, before IsRoutePreview is read further
        // down.
        RefreshRoutePreviewGraph(vm);
        // A requested focus takes effect only if that node exists in the model, and it replaces
        // any connector selection.
        if (vm.RequestedFocusId is { } requestedFocusId && model.Nodes.Any(node => node.Id == requestedFocusId))
        {
            _selectedNodeId = requestedFocusId;
            _selectedEdgeId = null;
        }
        var batch = TimelineTreeBatchBuilder.Build(
            model,
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.PassageGraphNode()),
            RgbaColorAdapter.ToRgbaColor(AnalyticsPalette.LabelColor()),
            FontFamily.Name);

        // Model projections, extracted once per rebuild: node rows carry no concept copy.
        var nodeById = model.Nodes.ToDictionary(node => node.Id);
        foreach (var node in batch.Nodes)
        {
            _nodeHits.Add((node.Ordinal, node.Id, node.WorldRect, nodeById[node.Id].Concept));
        }

        foreach (var edge in batch.Edges)
        {
            _edgeOrdinals.Add((edge.Ordinal, edge.Id, edge.FromId, edge.ToId));
            if (edge.LabelWorldRect is { } labelRect)
            {
                // For example, concepts "Arrival" and "Escape" give "Arrival  →  Escape", shown as
                // the label's meta line, while edge.Reason becomes the wrapped text.
                var tooltip = $"{nodeById[edge.FromId].Concept}  →  {nodeById[edge.ToId].Concept}";
                _edgeLabelHits.Add((edge.Ordinal, edge.Id, labelRect, tooltip, edge.Reason));
            }
        }

        // This check runs after the requested-focus check, so when both ids are present and valid
        // the connector ends up selected.
        if (vm.RequestedConnectorId is { } requestedConnectorId &&
            batch.Edges.Any(edge => edge.Id == requestedConnectorId))
        {
            _selectedNodeId = null;
            _selectedEdgeId = requestedConnectorId;
        }
        _outcomeHits.AddRange(batch.Outcomes);

        // Nodes, edges and outcome pills land in one frame together.
        ContentVisual.Send(batch.Batch);
        _worldContentRect = batch.ContentBounds;
        // FocusBounds may yield null; the initial fit then falls back to _worldContentRect.
        _requestedFrameRect = batch.FocusBounds(vm.RequestedFrameFocusIds);
        // With no nodes, re-arming ensures the first non-empty rebuild is framed.
        if (model.Nodes.Length == 0)
        {
            _autoFitApplied = false;
        }

        // The new batch brings its own ordinals, so only the active mode's effects are rebuilt
        // against them.
        if (IsRoutePreview)
        {
            PushRoutePreviewState();
        }
        else if (_nodeActivated is null)
        {
            PushSelectionEffect(batch.Edges);
            SendHighlight();
        }
        else
        {
            PushNodePickerState();
        }

        FitOnFirstReady();

        // A rebuild that removed the selected element clears the now-stale selection.
        if (_nodeActivated is null && !SelectionStillValid(nodeById, batch.Edges))
        {
            // Beyond blanking the visuals, this raises SelectionChanged(None, Guid.Empty) so
            // listeners drop the removed element.
            ClearSelection();
        }
    }

    /// <summary>
    /// Uses an inclusive bounds test and scans from the end, so the last-added node wins where
    /// rectangles overlap. Returns null when no rectangle contains the point.
    /// </summary>
    private (int Ordinal, Guid Id, string Concept)? HitTestNode(double worldX, double worldY)
    {
        for (int i = _nodeHits.Count - 1; i >= 0; i--)
        {
            var node = _nodeHits[i];
            var r = node.Rect;
            if (worldX >= r.Left && worldX <= r.Right && worldY >= r.Top && worldY <= r.Bottom)
            {
                return (node.Ordinal, node.Id, node.Concept);
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same inclusive, last-wins scan as HitTestNode, over connector label rectangles
    /// only.
    /// </summary>
    private (int Ordinal, Guid Id, string Label, string Tooltip)? HitTestEdgeLabel(double worldX, double worldY)
    {
        for (int i = _edgeLabelHits.Count - 1; i >= 0; i--)
        {
            var edge = _edgeLabelHits[i];
            var r = edge.Rect;
            if (worldX >= r.Left && worldX <= r.Right && worldY >= r.Top && worldY <= r.Bottom)
            {
                return (edge.Ordinal, edge.Id, edge.Label, edge.Tooltip);
            }
        }
        return null;
    }

    private TimelineTreeOutcomePlacement? HitTestOutcome(double worldX, double worldY)
    {
        // Later placements draw on top.
        for (int i = _outcomeHits.Count - 1; i >= 0; i--)
        {
            var placement = _outcomeHits[i];
            var rect = placement.WorldRect;
            if (worldX >= rect.Left && worldX <= rect.Right && worldY >= rect.Top && worldY <= rect.Bottom)
            {
                return placement;
            }
        }

        return null;
    }

    // The pointer crossed into a different node or connector: highlight that one, clear the last.
    private void HandleHover(double worldX, double worldY)
    {
        // Connectors draw over nodes, so a connector's own label takes the pointer.
        var edge = HitTestEdgeLabel(worldX, worldY);
        // Nodes are tested only when no connector label is under the pointer.
        var node = edge is null ? HitTestNode(worldX, worldY) : null;
        // An unchanged target, including nothing over nothing, returns early so effects and
        // tooltips are not resent on every pointer move.
        if (edge?.Id == _hoveredEdgeId && node?.Id == _hoveredNodeId)
        {
            return;
        }

        ClearHover();
        if (node is not null)
        {
            // The picker label replaces the concept. After ClearHover an empty text returns with
            // nothing hovered, so no tooltip is shown.
            var hover = _nodeInteractionLabel?.Invoke(node.Value.Id) ?? node.Value.Concept;
            if (hover.Length == 0) return;
            _hoveredNodeId = node.Value.Id;
            // Hover reuses the white-stroke selection spec but on the separate "hover" channel, so
            // it never replaces the selection effect.
            ContentVisual.Send(new ChartEffectsMsg(
                "hover", NodeSelectionSpec(),
                [NodeLinkChartBase.NodeKey(node.Value.Ordinal)]));
            ToolTip.SetTip(this, new TextBlock { Text = hover, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 });
            return;
        }

        if (edge is null)
        {
            return;
        }

        // Only connectors with a label rectangle can be hovered, because edge hits come from
        // _edgeLabelHits alone.
        _hoveredEdgeId = edge.Value.Id;
        ContentVisual.Send(new ChartEffectsMsg(
            "hover", EdgeSelectionSpec,
            [NodeLinkChartBase.EdgeKey(edge.Value.Ordinal)]));
        ToolTip.SetTip(this, new StackPanel
        {
            Spacing = 5,
            MaxWidth = 360,
            Children =
            {
                new TextBlock { Text = edge.Value.Label, Classes = { "meta" }, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = edge.Value.Tooltip, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 }
            }
        });
    }

    /// <summary>
    /// When nothing is hovered, this returns without sending an empty effect or resetting the
    /// tooltip.
    /// </summary>
    private void ClearHover()
    {
        if (_hoveredEdgeId is null && _hoveredNodeId is null)
        {
            return;
        }

        _hoveredEdgeId = null;
        _hoveredNodeId = null;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        ToolTip.SetTip(this, null);
    }

    protected override void OnHoverExit() => ClearHover();

    /// <summary>
    /// Records what the press hit and arms a click. It returns true when a click was armed and
    /// false when nothing here takes the press. In plain mode outcome pills win over nodes, and
    /// nodes over connector labels, which is the reverse of hover's label-first order.
    /// </summary>
    protected override bool DispatchLeftPress(
        Avalonia.Input.PointerPressedEventArgs e, double worldX, double worldY)
    {
        // The click count is kept so HandleClick can tell a double click.
        _pressClickCount = e.ClickCount;
        _pressOutcome = null;
        if (_nodeActivated is not null)
        {
            // In picker mode only a node with a non-empty interaction label can be pressed; a
            // missing label function counts as empty.
            if (HitTestNode(worldX, worldY) is not({ } picked) ||
                _nodeInteractionLabel?.Invoke(picked.Id).Length is not > 0)
            {
                return false;
            }

            _pressKind = HitKind.Node;
            _pressOrdinal = picked.Ordinal;
            _pressId = picked.Id;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        if (IsRoutePreview)
        {
            // In route preview only nodes that CanToggleRoutePreview accepts arm a click; outcomes
            // and connectors are ignored.
            if (HitTestNode(worldX, worldY) is not ({ } routeNode)
                || !CanToggleRoutePreview(routeNode.Id))
            {
                return false;
            }

            _pressKind = HitKind.Node;
            _pressOrdinal = routeNode.Ordinal;
            _pressId = routeNode.Id;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        if (HitTestOutcome(worldX, worldY) is { } outcome)
        {
            _pressKind = HitKind.Outcome;
            _pressOutcome = outcome;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        if (HitTestNode(worldX, worldY) is { } node)
        {
            _pressKind = HitKind.Node;
            _pressOrdinal = node.Ordinal;
            _pressId = node.Id;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        if (HitTestEdgeLabel(worldX, worldY) is { } edge)
        {
            _pressKind = HitKind.Edge;
            _pressOrdinal = edge.Ordinal;
            _pressId = edge.Id;
            ContentLayer.ArmClick(worldX, worldY, 4.0);
            return true;
        }

        // Resetting here stops a later click from replaying a previous press.
        _pressKind = HitKind.None;
        return false;
    }

    /// <summary>
    /// Runs when the base fires an armed click. It copies the press state and resets _pressKind
    /// first, so a second click without a new press does nothing.
    /// </summary>
    private void HandleClick()
    {
        if (_pressKind == HitKind.None)
        {
            return;
        }

        var kind = _pressKind;
        var ordinal = _pressOrdinal;
        var id = _pressId;
        var doubleClick = _pressClickCount >= 2;
        _pressKind = HitKind.None;

        if (kind == HitKind.Outcome)
        {
            if (_pressOutcome is { } outcome)
            {
                // The flyout is opened through a posted dispatcher callback, so it appears after
                // the current click handling returns.
                Dispatcher.UIThread.Post(() => ShowOutcomeFlyout(outcome));
            }

            _pressOutcome = null;
            return;
        }

        // Picker mode hands the id to the callback and leaves the selection state untouched.
        if (kind == HitKind.Node && _nodeActivated is { } nodeActivated)
        {
            nodeActivated(id);
            return;
        }

        if (kind == HitKind.Node && IsRoutePreview)
        {
            ToggleRoutePreview(id);
            return;
        }

        var key = kind == HitKind.Node
            ? NodeLinkChartBase.NodeKey(ordinal)
            : NodeLinkChartBase.EdgeKey(ordinal);
        var selectionKind = kind == HitKind.Node
            ? TimelineSelectionKind.Node
            : TimelineSelectionKind.Edge;
        // A single click on the selected element clears it. The second click of a double click
        // (ClickCount 2) keeps it, so a double click does not undo the selection its first click
        // made.
        if (IsSelected(kind, id))
        {
            if (!doubleClick)
            {
                ClearSelection();
            }

            return;
        }

        SetSelected(kind, ordinal, id, key);
        // SelectionChanged fires here only for a new selection; clearing raises it from
        // ClearSelection instead.
        SelectionChanged?.Invoke(selectionKind, id);
    }

    /// <summary>
    /// Only one outcome flyout is open at a time; any earlier one is hidden first.
    /// </summary>
    private void ShowOutcomeFlyout(TimelineTreeOutcomePlacement placement)
    {
        CloseOutcomeFlyout();
        _outcomeFlyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Content = BuildOutcomeFlyoutContent(placement)
        };
        // The true argument opens the flyout at the pointer rather than at the pane's edge.
        _outcomeFlyout.ShowAt(this, true);
    }

    /// <summary>
    /// Builds a header with the outcome count, then one row per outcome holding a colored dot and
    /// name, subject links, details, provenance and an optional note.
    /// </summary>
    private Control BuildOutcomeFlyoutContent(TimelineTreeOutcomePlacement placement)
    {
        var root = new StackPanel { Spacing = 10, MaxWidth = 340 };
        root.Children.Add(new TextBlock
        {
            Text = placement.Outcomes.Count == 1
                ? "Outcome"
                : $"{placement.Outcomes.Count} outcomes",
            Classes = { "header-section" }
        });
        foreach (var outcome in placement.Outcomes)
        {
            var row = new StackPanel { Spacing = 3 };
            var title = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 3 };
            title.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Fill = Color.TryParse(outcome.ColorHex, out var color)
                    ? new SolidColorBrush(color, 1)
                    : TagBrush.DefaultFallback
            });
            title.Children.Add(new TextBlock { Text = outcome.Name });
            row.Children.Add(title);
            if (!outcome.SubjectTagIds.IsDefaultOrEmpty)
            {
                // Named subject links, built from the outcome's own id and name arrays.
                var chips = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
                // Only indexes present in both arrays become links. For example, 3 ids with 2
                // names give 2 chips; any extra names are listed as text by OutcomeDetails.
                var count = Math.Min(outcome.SubjectTagIds.Length, outcome.SubjectNames.Length);
                for (var i = 0; i < count; i++)
                {
                    // Declared inside the loop, so each chip's lambda captures its own tag id.
                    var subjectTagId = outcome.SubjectTagIds[i];
                    var chip = new Button { Content = outcome.SubjectNames[i] };
                    chip.Classes.Add("nav-row");
                    chip.Classes.Add("title-link");
                    chip.Click += (_, _) => PaneViewModel?.OpenSubjectTagPeek(new TagId(subjectTagId));
                    chips.Children.Add(chip);
                }

                row.Children.Add(chips);
            }

            var details = OutcomeDetails(outcome);
            if (details.Length > 0)
            {
                row.Children.Add(new TextBlock { Text = details, Classes = { "meta" }, TextWrapping = TextWrapping.Wrap });
            }
            if (!string.IsNullOrWhiteSpace(outcome.Provenance))
            {
                // The provenance prefix reads "Choice" for connector-sourced placements and
                // "Scene" otherwise.
                var origin = placement.IsConnectorSourced ? "Choice" : "Scene";
                row.Children.Add(new TextBlock
                {
                    Text = $"{origin} · {outcome.Provenance}",
                    Classes = { "meta" },
                    TextWrapping = TextWrapping.Wrap
                });
            }
            if (!string.IsNullOrWhiteSpace(outcome.Note))
            {
                row.Children.Add(new TextBlock { Text = outcome.Note, TextWrapping = TextWrapping.Wrap });
            }

            root.Children.Add(row);
        }

        return root;
    }

    /// <summary>
    /// Joins at most two parts with " · ". For example, 1 id with names A, B, C and a scale of 1.5
    /// give "B, C · Scale 1.5"; the scale uses the current culture's decimal separator.
    /// </summary>
    private static string OutcomeDetails(TimelineTreeOutcome outcome)
    {
        var parts = new List<string>(2);
        // Names beyond the linked id prefix are listed as plain text.
        var named = outcome.SubjectTagIds.IsDefault
            ? 0
            : Math.Min(outcome.SubjectTagIds.Length, outcome.SubjectNames.Length);
        if (named < outcome.SubjectNames.Length)
        {
            parts.Add(string.Join(", ", outcome.SubjectNames.Skip(named)));
        }
        if (outcome.Scale is { } scale)
        {
            parts.Add("Scale " + scale.ToString("0.##", CultureInfo.CurrentCulture));
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Safe to call when no flyout is open; the field always ends null.
    /// </summary>
    private void CloseOutcomeFlyout()
    {
        _outcomeFlyout?.Hide();
        _outcomeFlyout = null;
    }

    /// <summary>
    /// Node and connector selections exclude each other. The "selection" channel is replaced with
    /// this one key, and the highlight is recomputed for the new element.
    /// </summary>
    private void SetSelected(HitKind kind, int ordinal, Guid id, ChartDatumKey key)
    {
        if (kind == HitKind.Node)
        {
            _selectedNodeId = id;
            _selectedEdgeId = null;
        }
        else
        {
            _selectedNodeId = null;
            _selectedEdgeId = id;
        }

        var spec = kind == HitKind.Node ? NodeSelectionSpec() : EdgeSelectionSpec;
        ContentVisual.Send(new ChartEffectsMsg("selection", spec, [key]));
        SendHighlight();
    }

    /// <summary>
    /// Returns early when nothing is selected, so SelectionChanged is not raised for a no-op.
    /// </summary>
    private void ClearSelection()
    {
        if (_selectedNodeId is null && _selectedEdgeId is null)
        {
            return;
        }

        _selectedNodeId = null;
        _selectedEdgeId = null;
        ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
        ContentVisual.Send(new TreeHighlightMsg(null));
        SelectionChanged?.Invoke(TimelineSelectionKind.None, Guid.Empty);
    }

    /// <summary>
    /// Dismisses according to mode: picker mode drops only the hover, since its selection belongs
    /// to the owner. Route preview drops all picks along with their visuals, and plain mode clears
    /// the selection.
    /// </summary>
    protected override void ClearCommittedInteraction()
    {
        CloseOutcomeFlyout();
        if (_nodeActivated is not null)
        {
            ClearHover();
        }
        else if (IsRoutePreview)
        {
            ClearRoutePreview(sendMessages: true);
        }
        else
        {
            ClearSelection();
        }
    }

    /// <summary>
    /// Follows the same per-mode dismissal as ClearCommittedInteraction.
    /// </summary>
    protected override void OnMiddleClickWithoutDrag()
    {
        CloseOutcomeFlyout();
        if (_nodeActivated is not null)
        {
            ClearHover();
        }
        else if (IsRoutePreview)
        {
            ClearRoutePreview(sendMessages: true);
        }
        else
        {
            ClearSelection();
        }
    }

    private bool IsSelected(HitKind kind, Guid id) => kind == HitKind.Node
        ? _selectedNodeId == id
        : _selectedEdgeId == id;

    // Lights what lies on the selected element's directed reach: a node lights everything
    // downstream of it, a connector lights itself and its two ends.
    private void SendHighlight()
    {
        // Without model data nothing is lit.
        var model = PaneViewModel?.TimelineTreeData;
        if (model is null)
        {
            ContentVisual.Send(new TreeHighlightMsg(null));
            return;
        }

        if (_selectedNodeId is { } nodeId)
        {
            // A connector lights only when both of its ends are in the reachable set.
            var reachable = ComputeReachable(model, nodeId);
            // The capacity covers the case where every node and connector lights.
            var keys = new List<ChartDatumKey>(_nodeHits.Count + _edgeOrdinals.Count);
            foreach (var node in _nodeHits)
            {
                if (reachable.Contains(node.Id))
                {
                    keys.Add(NodeLinkChartBase.NodeKey(node.Ordinal));
                }
            }

            foreach (var edge in _edgeOrdinals)
            {
                if (reachable.Contains(edge.FromId) && reachable.Contains(edge.ToId))
                {
                    keys.Add(NodeLinkChartBase.EdgeKey(edge.Ordinal));
                }
            }

            ContentVisual.Send(new TreeHighlightMsg(keys));
            return;
        }

        // Only the first connector with this id is used; its lit nodes are its two ends.
        if (_selectedEdgeId is { } edgeId)
        {
            var keys = new List<ChartDatumKey>();
            foreach (var edge in _edgeOrdinals)
            {
                if (edge.Id != edgeId)
                {
                    continue;
                }

                keys.Add(NodeLinkChartBase.EdgeKey(edge.Ordinal));
                foreach (var node in _nodeHits)
                {
                    if (node.Id == edge.FromId || node.Id == edge.ToId)
                    {
                        keys.Add(NodeLinkChartBase.NodeKey(node.Ordinal));
                    }
                }

                break;
            }

            ContentVisual.Send(new TreeHighlightMsg(keys));
            return;
        }

        ContentVisual.Send(new TreeHighlightMsg(null));
    }

    /// <summary>
    /// Rebuilt on every refresh. Picks absent from the new graph are removed so stale ids cannot
    /// stay selected, and then compatibility is recomputed. With no graph, all picks are dropped.
    /// </summary>
    private void RefreshRoutePreviewGraph(TimelinePaneViewModel viewModel)
    {
        _routePreviewGraph = viewModel.BuildRoutePreviewGraph();
        if (_routePreviewGraph is null)
        {
            _routePreviewSourceByOptionId = new Dictionary<Guid, Guid>();
            _routePreviewChoicePicks.Clear();
            _routePreviewFocusPicks.Clear();
            return;
        }

        // Flattens every fork group into option id → source focus id pairs.
        _routePreviewSourceByOptionId = FocusTimelineRouteEnumerator.GetForkGroups(_routePreviewGraph)
            .SelectMany(group => group.Options.Select(option => (Option: option.Id, Source: group.SourceFocusId)))
            .ToDictionary(pair => pair.Option, pair => pair.Source);
        var validFocusIds = _routePreviewGraph.Nodes.Select(node => node.Id).ToHashSet();
        _routePreviewChoicePicks.RemoveWhere(id => !_routePreviewSourceByOptionId.ContainsKey(id));
        _routePreviewFocusPicks.RemoveWhere(id => !validFocusIds.Contains(id));
        RecalculateRoutePreviewCompatibility();
    }

    /// <summary>
    /// A node already picked can always be toggled off. When showing all threads, any graph node in
    /// the compatible focus set can be picked; otherwise only a fork option whose source→option
    /// edge is still compatible can be.
    /// </summary>
    private bool CanToggleRoutePreview(Guid focusId)
    {
        if (_routePreviewGraph is null)
        {
            return false;
        }

        if (_routePreviewChoicePicks.Contains(focusId) || _routePreviewFocusPicks.Contains(focusId))
        {
            return true;
        }

        if (PaneViewModel is { ShowAllThreads: true })
        {
            return _routePreviewGraph.Nodes.Any(node => node.Id == focusId)
                   && _routePreviewCompatibility.FocusIds.Contains(focusId);
        }

        return _routePreviewSourceByOptionId.TryGetValue(focusId, out var source)
               && _routePreviewCompatibility.Edges.Contains(new FocusRouteEdge(source, focusId));
    }

    private void ToggleRoutePreview(Guid focusId)
    {
        if (!CanToggleRoutePreview(focusId))
        {
            return;
        }

        // The non-short-circuit | removes the id from both sets even when the first one already
        // held it.
        if (_routePreviewChoicePicks.Remove(focusId) | _routePreviewFocusPicks.Remove(focusId))
        {
            RecalculateRoutePreviewCompatibility();
            PushRoutePreviewState();
            return;
        }

        if (PaneViewModel is { ShowAllThreads: true })
        {
            _routePreviewFocusPicks.Add(focusId);
        }
        else
        {
            // This indexer succeeds because CanToggleRoutePreview accepted the id through the
            // option map. Sibling options of the same source are removed first, so picking option
            // B of a fork replaces an earlier pick of A.
            var sourceFocusId = _routePreviewSourceByOptionId[focusId];
            // ToArray takes a snapshot so picks can be removed from the set while iterating.
            foreach (var pick in _routePreviewChoicePicks
                         .Where(pick => _routePreviewSourceByOptionId.GetValueOrDefault(pick) == sourceFocusId)
                         .ToArray())
            {
                _routePreviewChoicePicks.Remove(pick);
            }

            _routePreviewChoicePicks.Add(focusId);
        }

        RecalculateRoutePreviewCompatibility();
        PushRoutePreviewState();
    }

    /// <summary>
    /// With no graph the previous compatibility is kept.
    /// </summary>
    private void RecalculateRoutePreviewCompatibility()
    {
        if (_routePreviewGraph is null)
        {
            return;
        }

        _routePreviewCompatibility = FocusDecisionFilter.EvaluateRouteCompatibility(
            _routePreviewGraph,
            _routePreviewChoicePicks,
            _routePreviewFocusPicks);
    }

    /// <summary>
    /// Detach passes false, so the picks are reset without sending visuals.
    /// </summary>
    private void ClearRoutePreview(bool sendMessages)
    {
        _routePreviewChoicePicks.Clear();
        _routePreviewFocusPicks.Clear();
        RecalculateRoutePreviewCompatibility();
        if (!sendMessages)
        {
            return;
        }

        ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
        ContentVisual.Send(new TreeHighlightMsg(null));
    }

    private void PushRoutePreviewState()
    {
        if (!IsRoutePreview)
        {
            return;
        }

        // With no picks nothing is lit or stroked, and the tree draws normally.
        if (_routePreviewChoicePicks.Count == 0 && _routePreviewFocusPicks.Count == 0)
        {
            ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
            ContentVisual.Send(new TreeHighlightMsg(null));
            return;
        }

        // When showing all threads, nodes light from the compatible focus ids and edges from
        // compatible edges. Otherwise fork options light when their source→option edge is
        // compatible, and an edge lights when both of its ends are lit.
        var nodeFocusModeEnabled = PaneViewModel is { ShowAllThreads: true };
        IReadOnlySet<Guid> compatibleFocusIds = nodeFocusModeEnabled
            ? _routePreviewCompatibility.FocusIds
            : _routePreviewSourceByOptionId
                .Where(pair => _routePreviewCompatibility.Edges.Contains(new FocusRouteEdge(pair.Value, pair.Key)))
                .Select(pair => pair.Key)
                .ToHashSet();
        var litKeys = new List<ChartDatumKey>(_nodeHits.Count + _edgeOrdinals.Count);
        foreach (var node in _nodeHits)
        {
            if (compatibleFocusIds.Contains(node.Id))
            {
                litKeys.Add(NodeLinkChartBase.NodeKey(node.Ordinal));
            }
        }

        foreach (var edge in _edgeOrdinals)
        {
            var lit = nodeFocusModeEnabled
                ? _routePreviewCompatibility.Edges.Contains(new FocusRouteEdge(edge.FromId, edge.ToId))
                : compatibleFocusIds.Contains(edge.FromId) && compatibleFocusIds.Contains(edge.ToId);
            if (lit)
            {
                litKeys.Add(NodeLinkChartBase.EdgeKey(edge.Ordinal));
            }
        }

        ContentVisual.Send(new TreeHighlightMsg(litKeys));
        // Picked nodes also get the selection stroke over their highlight.
        var selectedKeys = _nodeHits
            .Where(node => _routePreviewChoicePicks.Contains(node.Id) || _routePreviewFocusPicks.Contains(node.Id))
            .Select(node => NodeLinkChartBase.NodeKey(node.Ordinal))
            .ToArray();
        ContentVisual.Send(new ChartEffectsMsg("selection", NodeSelectionSpec(), selectedKeys));
    }

    /// <summary>
    /// In picker mode this lights the external node set plus the edges between lit nodes, and
    /// strokes the external selected set. An empty selected set sends a cleared selection effect.
    /// </summary>
    private void PushNodePickerState()
    {
        if (_nodeActivated is null)
        {
            return;
        }

        if (_externallyLitNodeIds is null)
        {
            ContentVisual.Send(new TreeHighlightMsg(null));
        }
        else
        {
            var litKeys = new List<ChartDatumKey>(_nodeHits.Count + _edgeOrdinals.Count);
            foreach (var node in _nodeHits)
            {
                if (_externallyLitNodeIds.Contains(node.Id))
                {
                    litKeys.Add(NodeLinkChartBase.NodeKey(node.Ordinal));
                }
            }

            foreach (var edge in _edgeOrdinals)
            {
                if (_externallyLitNodeIds.Contains(edge.FromId)
                    && _externallyLitNodeIds.Contains(edge.ToId))
                {
                    litKeys.Add(NodeLinkChartBase.EdgeKey(edge.Ordinal));
                }
            }
            ContentVisual.Send(new TreeHighlightMsg(litKeys));
        }

        var selectedKeys = new List<ChartDatumKey>();
        foreach (var node in _nodeHits)
        {
            if (_externallySelectedNodeIds.Contains(node.Id))
            {
                selectedKeys.Add(NodeLinkChartBase.NodeKey(node.Ordinal));
            }
        }

        ContentVisual.Send(selectedKeys.Count == 0
            ? new ChartEffectsMsg("selection", null, null)
            : new ChartEffectsMsg("selection", NodeSelectionSpec(), selectedKeys));
    }

    // Forward reach from the selected element over the model's edges.
    private static HashSet<Guid> ComputeReachable(TimelineTreeData model, Guid start)
    {
        return GraphReachability.ReachableThrough(model.Edges, start, edge => edge.From, edge => edge.To);
    }

    /// <summary>
    /// The selection survives when its id is still in the new model or batch; having no selection
    /// counts as valid.
    /// </summary>
    private bool SelectionStillValid(
        IReadOnlyDictionary<Guid, TimelineTreeNode> nodeById,
        IReadOnlyList<TimelineTreeEdgePlacement> edges)
    {
        if (_selectedNodeId is { } nodeId)
        {
            return nodeById.ContainsKey(nodeId);
        }

        if (_selectedEdgeId is { } edgeId)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i].Id == edgeId)
                {
                    return true;
                }
            }

            return false;
        }

        return true;
    }

    // After a rebuild the surviving selection is sent again against the new batch.
    private void PushSelectionEffect(
        IReadOnlyList<TimelineTreeEdgePlacement> edges)
    {
        // A selected node is looked for before a connector; the first match is sent and the method
        // returns.
        if (_selectedNodeId is { } nodeId)
        {
            for (int i = 0; i < _nodeHits.Count; i++)
            {
                if (_nodeHits[i].Id == nodeId)
                {
                    var key = NodeLinkChartBase.NodeKey(_nodeHits[i].Ordinal);
                    ContentVisual.Send(new ChartEffectsMsg("selection", NodeSelectionSpec(), [key]));
                    return;
                }
            }
        }

        if (_selectedEdgeId is { } edgeId)
        {
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i].Id == edgeId)
                {
                    var key = NodeLinkChartBase.EdgeKey(edges[i].Ordinal);
                    ContentVisual.Send(new ChartEffectsMsg("selection", EdgeSelectionSpec, [key]));
                    return;
                }
            }
        }

        // Reached when nothing is selected or the selected id is absent, so the stroke from the
        // previous batch is cleared.
        ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
    }

    /// <summary>
    /// Frames once per arming, and only when both the content and the viewport have positive sizes.
    /// The fit runs through a dispatcher post, after the current call returns.
    /// </summary>
    private void FitOnFirstReady()
    {
        if (_autoFitApplied || _worldContentRect.Width <= 0 || _worldContentRect.Height <= 0)
        {
            return;
        }

        var camera = Camera;
        if (camera is null || camera.ViewportSize.Width <= 0 || camera.ViewportSize.Height <= 0)
        {
            return;
        }

        _autoFitApplied = true;
        Dispatcher.UIThread.Post(FitInitialView);
    }

    /// <summary>
    /// Backs the standard fit view command and frames the whole content, ignoring any requested
    /// frame.
    /// </summary>
    private void FitToContent()
    {
        var camera = Camera;
        if (camera is null)
        {
            return;
        }

        AnimateToBounds(camera, _worldContentRect);
    }

    private void FitInitialView()
    {
        var camera = Camera;
        if (camera is null)
        {
            return;
        }

        AnimateToBounds(camera, _requestedFrameRect ?? _worldContentRect);
    }

    /// <summary>
    /// Rectangles with zero or negative size are ignored, so the camera stays put for an empty
    /// tree.
    /// </summary>
    private static void AnimateToBounds(AvaloniaUI.Canvas.Camera camera, Elvoro.VisualCore.Geometry.Rect rectangle)
    {
        if (rectangle.Width <= 0 || rectangle.Height <= 0)
        {
            return;
        }

        camera.AnimateToBounds(new Avalonia.Rect(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height), 0.85);
    }

    /// <summary>
    /// Records what a left press landed on; None means no click is armed.
    /// </summary>
    private enum HitKind
    {
        None,
        Node,
        Edge,
        Outcome
    }
}
