/*
 * Draws the view model's endings as a wrapped thread graph. Each ending becomes a group, each
 * scene a node, and each consequence an offshoot whose label contains clickable subject-tag links.
 * RefreshCompositor rebuilds the render batch along with the lookup tables that hover, press,
 * click and focus handling read afterwards: graph id to view model, node hit rectangles and label
 * link rectangles. A pointer click takes two steps: DispatchLeftPress records a target (a tag id
 * or a hit-list index) and arms the click, then HandleClick acts on that target and clears it.
 * Focus highlighting and camera moves go through PushFocusedNode, and the automatic fit runs once
 * per content set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Timelines;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Core.Ids;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Color;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Views.Timelines;

/// <summary>Themed ConsequenceChain graph surface.</summary>
public sealed partial class ConsequenceChainGraphPane : Elvoro.AvaloniaUI.Analytics.Canvas.ChartPaneControl<ConsequenceChainPaneViewModel>
{
    /// <summary>
    /// Shared by the "hover" and "selection" effect channels, so a hovered node and the focused
    /// node get the same highlight.
    /// </summary>
    private static readonly ItemEffectSpec FocusSpec = new(1.035, 1, null, global::Avalonia.Media.Colors.White.ToRgbaColor(), null, 2, 10, global::Avalonia.Media.Color.FromArgb(78, 255, 255, 255).ToRgbaColor(), 10, 2, 90, false);
    /// <summary>
    /// Filled while RefreshCompositor builds the graph; if two items share a graph id, the last one
    /// written wins.
    /// </summary>
    private readonly Dictionary<Guid, ConsequenceChainNodeVm> _consequencesByGraphId = [];
    private readonly Dictionary<Guid, SceneConsequenceGroupVm> _sceneNodesByGraphId = [];
    /// <summary>
    /// Kept in the order of the builder's nodes. Hover and press state store an index into this
    /// list, while effect messages use the stored Ordinal.
    /// </summary>
    private readonly List<(int Ordinal, Guid Id, Rect WorldRect)> _nodeHits = [];
    private readonly List<WrappedThreadLabelLinkPlacement> _labelLinkHits = [];
    /// <summary>
    /// The value -1 means nothing is hovered. A node hover and a label-link hover are never active
    /// together, because each path calls ClearHover before setting its own state.
    /// </summary>
    private int _hoverOrdinal = -1;
    private int _hoveredLabelLinkNodeOrdinal = -1;
    private int _hoveredLabelLinkOrdinal = -1;
    private int _pressOrdinal = -1;
    /// <summary>
    /// Limits the automatic fit to once per content set. It is reset when Endings changes or the
    /// view model detaches.
    /// </summary>
    private bool _autoFitApplied;
    private TagId? _pressedTagId;
    private Rect _worldContentRect;

    public ConsequenceChainGraphPane() : base(static () => new TimelineTree(), true)
    {
        InitializeComponent();
        ComposeChartLayers(RootCanvas);
    }

    /// <summary>
    /// The callbacks are wired before RequestFullSync, so the first sync runs RefreshCompositor
    /// with hit testing already hooked up.
    /// </summary>
    protected override void OnViewModelAttached(ConsequenceChainPaneViewModel viewModel)
    {
        PushCamera(viewModel.Camera);
        ContentLayer.Click = HandleClick;
        ContentLayer.CapturedRelease = ClearPressedTarget;
        Hover = HandleHover;
        ContentVisual.FullSync = () => RefreshCompositor(viewModel);
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
        ContentVisual.RequestFullSync();
    }

    protected override void OnViewModelDetached(ConsequenceChainPaneViewModel viewModel)
    {
        ContentLayer.Click = null;
        ContentLayer.CapturedRelease = null;
        Hover = null;
        ContentVisual.FullSync = null;
        CameraOverlay.ViewCommands = null;
        // Lets a view model attached later get its own initial fit.
        _autoFitApplied = false;
        ClearPressedTarget();
        ClearHover();
    }

    protected override void OnViewModelPropertyChanged(System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (PaneViewModel is not { } viewModel)
        {
            return;
        }
        // A focus change only moves the highlight and camera. A change to Endings rebuilds
        // everything and allows a fresh fit.
        if (eventArgs.PropertyName == nameof(ConsequenceChainPaneViewModel.FocusedNode))
        {
            PushFocusedNode(viewModel.FocusedNode);
        }
        else if (eventArgs.PropertyName == nameof(ConsequenceChainPaneViewModel.Endings))
        {
            _autoFitApplied = false;
            RefreshCompositor(viewModel);
        }
    }

    /// <summary>
    /// The initial fit is skipped while the viewport has no size, so each camera change retries it
    /// until it succeeds.
    /// </summary>
    protected override void OnCameraChanged() => FitOnFirstReady();

    protected override void OnPointerEntered(global::Avalonia.Input.PointerEventArgs eventArgs)
    {
        base.OnPointerEntered(eventArgs);
        // Gives keyboard focus to the content layer when the pointer enters, so arrow, Enter and
        // Escape keys can drive navigation without a click first.
        ContentLayer.Focus();
    }

    private void RefreshCompositor(ConsequenceChainPaneViewModel viewModel)
    {
        // Indexes and rectangles from the previous build are stale. Keeping press or hover state
        // pointing at them would target the wrong node.
        _consequencesByGraphId.Clear();
        _sceneNodesByGraphId.Clear();
        _nodeHits.Clear();
        _labelLinkHits.Clear();
        ClearPressedTarget();
        ClearHover();
        var sceneFill = global::Elvoro.AvaloniaUI.Analytics.Controls.Framework.AnalyticsPalette.PassageGraphNode().ToRgbaColor();
        var edgeColor = global::Elvoro.AvaloniaUI.Analytics.Controls.Framework.AnalyticsPalette.PassageGraphEdge().ToRgbaColor();
        var consequenceFill = global::Elvoro.AvaloniaUI.Analytics.Controls.Framework.AnalyticsPalette.ContentSurface().ToRgbaColor();
        var comparisonAccent = global::Elvoro.AvaloniaUI.Analytics.Controls.Framework.AnalyticsPalette.Caution().ToRgbaColor();
        var labelColor = global::Elvoro.AvaloniaUI.Analytics.Controls.Framework.AnalyticsPalette.LabelColor().ToRgbaColor();
        // The scene lambda fills both maps as a side effect. The inner ToArray calls run it while
        // the arguments are built, so both maps are complete before Build runs.
        var built = WrappedThreadGraphBatchBuilder.Build(viewModel.Endings.Select(ending => new WrappedThreadGroupFact(ending.Scenes.Select(scene =>
        {
            _sceneNodesByGraphId[scene.GraphId] = scene;
            var offshoots = new List<WrappedThreadOffshootFact>();
            foreach (var consequence in scene.Nodes)
            {
                _consequencesByGraphId[consequence.GraphId] = consequence;
                var label = BuildConsequenceLabel(consequence);
                // A KindColorHex that cannot be parsed falls back to the edge colour.
                var kindStroke = global::Avalonia.Media.Color.TryParse(consequence.KindColorHex, out var kindColor) ? kindColor.ToRgbaColor() : edgeColor;
                offshoots.Add(new WrappedThreadOffshootFact(consequence.GraphId, label.Label, consequence.TooltipText, consequenceFill, TreeNodeMarker.Circle, default,
                    consequence.IsComparisonDifference ? comparisonAccent : kindStroke, kindStroke, LabelLinks: label.Links));
            }
            return new WrappedThreadNodeFact(scene.GraphId, scene.Title, $"Open {scene.Title}", sceneFill, offshoots);
        }).ToArray(), ending.Title)).ToArray(), edgeColor, labelColor, FontFamily.Name, consequenceFill);
        // HitTestNode scans this list from the end, so where rectangles overlap, the node built
        // later wins.
        _nodeHits.AddRange(built.Nodes.Select(node => (node.Ordinal, node.Id, node.WorldRect)));
        _labelLinkHits.AddRange(built.LabelLinks);
        _worldContentRect = built.ContentBounds;
        ContentVisual.Send(built.Batch);
        // Ordinals may have shifted after a rebuild, so the current focus is re-applied to the new
        // placement.
        PushFocusedNode(viewModel.FocusedNode);
        FitOnFirstReady();
    }

    /// <summary>
    /// Builds a label such as "Death: Sun, Moon" for kind "Death" with subjects Sun and Moon. The
    /// links are (Sun, start 7, length 3) and (Moon, start 12, length 4); each start is the builder
    /// length just before that name is appended.
    /// </summary>
    private static (string Label, IReadOnlyList<WrappedThreadLabelLinkFact> Links) BuildConsequenceLabel(ConsequenceChainNodeVm consequence)
    {
        if (!consequence.HasSubjects)
        {
            // With no subjects, the label is the bare kind name with no links.
            return (consequence.KindName, []);
        }
        var builder = new System.Text.StringBuilder(consequence.KindName).Append(": ");
        var links = new List<WrappedThreadLabelLinkFact>(consequence.Subjects.Count);
        for (var index = 0; index < consequence.Subjects.Count; index++)
        {
            if (index > 0)
            {
                builder.Append(", ");
            }
            var subject = consequence.Subjects[index];
            var start = builder.Length;
            builder.Append(subject.Name);
            links.Add(new WrappedThreadLabelLinkFact(subject.Id.Value, start, subject.Name.Length));
        }
        return (builder.ToString(), links);
    }

    /// <summary>
    /// Returns an index into _nodeHits, not the builder ordinal, or -1 on a miss. Rectangle edges
    /// count as hits.
    /// </summary>
    private int HitTestNode(double worldX, double worldY)
    {
        for (var index = _nodeHits.Count - 1; index >= 0; index--)
        {
            var rect = _nodeHits[index].WorldRect;
            if (worldX >= rect.Left && worldX <= rect.Right && worldY >= rect.Top && worldY <= rect.Bottom)
            {
                return index;
            }
        }
        return -1;
    }

    private void HandleHover(double worldX, double worldY)
    {
        // Links are tested before nodes, so a link inside a node's label takes precedence over the
        // node itself.
        var linkHit = HitTestLabelLink(worldX, worldY);
        if (linkHit is { } link)
        {
            // Staying on the same link sends nothing again, which avoids repeated hover messages
            // on every pointer move.
            if (_hoverOrdinal == -1
                && _hoveredLabelLinkNodeOrdinal == link.NodeOrdinal
                && _hoveredLabelLinkOrdinal == link.LinkOrdinal)
            {
                return;
            }

            ClearHover();
            _hoveredLabelLinkNodeOrdinal = link.NodeOrdinal;
            _hoveredLabelLinkOrdinal = link.LinkOrdinal;
            Cursor = new Cursor(StandardCursorType.Hand);
            ContentVisual.Send(new TreeNodeLabelLinkHoverMsg(link.NodeOrdinal, link.LinkOrdinal));
            global::Avalonia.Controls.ToolTip.SetTip(this, "Open tag peek");
            return;
        }

        var hit = HitTestNode(worldX, worldY);
        // The link check makes a move from a label link back onto the same node still reset the
        // hover state.
        if (hit == _hoverOrdinal && _hoveredLabelLinkNodeOrdinal < 0)
        {
            return;
        }
        ClearHover();
        if (hit < 0)
        {
            return;
        }
        _hoverOrdinal = hit;
        var node = _nodeHits[hit];
        // The effect key uses the builder ordinal stored in the hit entry, not the list index held
        // in _hoverOrdinal.
        ContentVisual.Send(new ChartEffectsMsg("hover", FocusSpec, new[] { NodeLinkChartBase.NodeKey(node.Ordinal) }));
        if (_consequencesByGraphId.TryGetValue(node.Id, out var consequence))
        {
            global::Avalonia.Controls.ToolTip.SetTip(this, consequence.TooltipText);
        }
        else if (_sceneNodesByGraphId.TryGetValue(node.Id, out var scene))
        {
            global::Avalonia.Controls.ToolTip.SetTip(this, $"Open {scene.Title}");
        }
    }

    private WrappedThreadLabelLinkPlacement? HitTestLabelLink(double worldX, double worldY)
    {
        for (var index = _labelLinkHits.Count - 1; index >= 0; index--)
        {
            var rect = _labelLinkHits[index].WorldRect;
            if (worldX >= rect.Left && worldX <= rect.Right && worldY >= rect.Top && worldY <= rect.Bottom)
            {
                return _labelLinkHits[index];
            }
        }
        return null;
    }

    private void ClearHover()
    {
        // With nothing hovered, no clear messages are sent, so moving over empty space costs
        // nothing.
        if (_hoverOrdinal < 0 && _hoveredLabelLinkNodeOrdinal < 0)
        {
            return;
        }
        _hoverOrdinal = -1;
        _hoveredLabelLinkNodeOrdinal = -1;
        _hoveredLabelLinkOrdinal = -1;
        Cursor = Cursor.Default;
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        ContentVisual.Send(new TreeNodeLabelLinkHoverMsg(-1, -1));
        global::Avalonia.Controls.ToolTip.SetTip(this, null);
    }

    protected override void OnHoverExit() => ClearHover();

    /// <summary>
    /// Drops both the pending press and the view model's focused node.
    /// </summary>
    protected override void ClearCommittedInteraction()
    {
        ClearPressedTarget();
        PaneViewModel?.ClearFocusedNode();
    }

    protected override bool DispatchLeftPress(global::Avalonia.Input.PointerPressedEventArgs eventArgs, double worldX, double worldY)
    {
        // Clears any target left from an earlier press that never became a click.
        ClearPressedTarget();
        var linkHit = HitTestLabelLink(worldX, worldY);
        if (linkHit is { } link)
        {
            _pressedTagId = new TagId(link.Id);
            // A tag link press is always actionable. HandleClick later opens the recorded tag.
            ContentLayer.ArmClick(worldX, worldY, 4);
            return true;
        }

        var hit = HitTestNode(worldX, worldY);
        if (hit < 0)
        {
            // Returning false leaves the press to the base class.
            return false;
        }
        var graphId = _nodeHits[hit].Id;
        // A scene header is itself the tap target; consequence nodes are tappable only when they can open a peek.
        var actionable = _sceneNodesByGraphId.ContainsKey(graphId)
            || (_consequencesByGraphId.TryGetValue(graphId, out var consequence) && consequence.CanOpenPeek);
        if (!actionable)
        {
            return false;
        }
        _pressOrdinal = hit;
        ContentLayer.ArmClick(worldX, worldY, 4);
        return true;
    }

    private void HandleClick()
    {
        // A pending tag press is handled before any node press; at most one of the two is set.
        if (_pressedTagId is { } tagId)
        {
            ClearPressedTarget();
            PaneViewModel?.OpenSubjectTag(tagId);
            return;
        }
        // Guards against a missing press or an index that falls outside the current hit list.
        if (_pressOrdinal is < 0 || _pressOrdinal >= _nodeHits.Count)
        {
            ClearPressedTarget();
            return;
        }
        // The id is read before ClearPressedTarget resets the index it depends on.
        var graphId = _nodeHits[_pressOrdinal].Id;
        ClearPressedTarget();
        if (_sceneNodesByGraphId.TryGetValue(graphId, out var scene))
        {
            // The CanOpenPeek check is repeated below because the press was recorded earlier and
            // the click comes later.
            scene.OpenPeekCommand.Execute(null);
        }
        else if (_consequencesByGraphId.TryGetValue(graphId, out var consequence) && consequence.CanOpenPeek)
        {
            consequence.OpenPeekCommand.Execute(null);
        }
    }

    private void ClearPressedTarget()
    {
        _pressOrdinal = -1;
        _pressedTagId = null;
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        if (PaneViewModel is { } viewModel)
        {
            // Each move returns the newly focused node, or null when no move happened or the key
            // is not an arrow.
            var moved = eventArgs.Key switch
            {
                Key.Left => viewModel.MoveWithinEnding(-1),
                Key.Right => viewModel.MoveWithinEnding(1),
                Key.Up => viewModel.MoveAcrossEndings(-1),
                Key.Down => viewModel.MoveAcrossEndings(1),
                _ => null
            };
            if (moved is not null)
            {
                PushFocusedNode(moved);
                eventArgs.Handled = true;
            }
            else if (eventArgs.Key == Key.Enter)
            {
                viewModel.OpenFocusedNode();
                eventArgs.Handled = true;
            }
            else if (eventArgs.Key == Key.Escape)
            {
                viewModel.ClearFocusedNode();
                eventArgs.Handled = true;
            }
        }
        // The base handler still runs even when the key was handled here.
        base.OnKeyDown(eventArgs);
    }

    private void PushFocusedNode(ConsequenceChainNodeVm? node)
    {
        (int Ordinal, Guid Id, Rect WorldRect)? placement = node is null ? null : _nodeHits.FirstOrDefault(candidate => candidate.Id == node.GraphId);
        if (node is null || placement is null || placement.Value.Id == Guid.Empty)
        {
            // With no node, or a node missing from the current graph, the selection highlight is
            // cleared and the camera stays where it is.
            ContentVisual.Send(new ChartEffectsMsg("selection", null, null));
            return;
        }
        ContentVisual.Send(new ChartEffectsMsg("selection", FocusSpec, new[] { NodeLinkChartBase.NodeKey(placement.Value.Ordinal) }));
        // Moves the camera onto the focused node's world rectangle.
        Camera?.AnimateToBounds(
            new global::Avalonia.Rect(
                placement.Value.WorldRect.Left,
                placement.Value.WorldRect.Top,
                placement.Value.WorldRect.Width,
                placement.Value.WorldRect.Height),
            0.45);
    }

    private void FitOnFirstReady()
    {
        // Empty content bounds, for example when there are no endings, never trigger a fit.
        if (_autoFitApplied || _worldContentRect.Width <= 0 || _worldContentRect.Height <= 0)
        {
            return;
        }
        if (Camera is not { } camera)
        {
            return;
        }
        // A zero-sized viewport cannot be fitted, so the fit waits for a later OnCameraChanged.
        if (camera.ViewportSize.Width <= 0 || camera.ViewportSize.Height <= 0)
        {
            return;
        }
        // The flag is set before posting, so further camera changes in the meantime do not queue
        // extra fits. Posting defers the fit to a later dispatcher pass.
        _autoFitApplied = true;
        global::Avalonia.Threading.Dispatcher.UIThread.Post(FitToContent);
    }

    private void FitToContent()
    {
        // Also used by the standard view commands, so it checks the camera and bounds again itself
        // instead of relying on FitOnFirstReady.
        if (Camera is not { } camera || _worldContentRect.Width <= 0 || _worldContentRect.Height <= 0)
        {
            return;
        }
        camera.AnimateToBounds(new global::Avalonia.Rect(_worldContentRect.Left, _worldContentRect.Top, _worldContentRect.Width, _worldContentRect.Height), 0.85);
    }
}
