/*
 * Flattens the view model's scene groups into passage facts, builds one batch from them with
 * `PassageGraphBatchBuilder`, a role palette and the pane's font, and sends it to the content
 * visual. The node placements and content bounds that come back are kept, and hover, press, click
 * and fitting all work from them. Hover sends a keyed effect message plus a tooltip. A left press
 * on an actionable node arms a click, and the click handler turns the stored index into a
 * relationship peek or the scene group's navigate command. Attach wires these handlers; detach
 * unwires part of them and resets hover and press state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Input;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Charts;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;
using Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Support;
using Elvoro.AvaloniaUI.Analytics.Controls.Framework;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Draft;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Canvas.Composition.Support;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Analytics.Views.Draft;

/// <summary>
/// The Graph mode of the thread reader: every scene carrying the picked tag as a node of one
/// wrapped thread in reading order, each of its passages an offshoot. Clicking a scene opens it;
/// clicking a relationship passage opens the peek of the tag it names.
/// </summary>
public sealed partial class TagPassageGraphPane : Elvoro.AvaloniaUI.Analytics.Canvas.ChartPaneControl<TagPassagesPaneViewModel>
{
    /// <summary>
    /// One shared highlight spec, sent under the "hover" key for whichever node is under the
    /// pointer.
    /// </summary>
    private static readonly ItemEffectSpec FocusSpec = new(1.035, 1, null, global::Avalonia.Media.Colors.White.ToRgbaColor(), null, 2, 10, global::Avalonia.Media.Color.FromArgb(78, 255, 255, 255).ToRgbaColor(), 10, 2, 90, false);
    /// <summary>
    /// Filled in each rebuild so a clicked scene node can be mapped back to its group; a group
    /// whose scene id repeats overwrites the earlier one.
    /// </summary>
    private readonly Dictionary<Guid, TagPassageSceneGroupVm> _groupsBySceneId = [];
    /// <summary>
    /// Placements from the last build, in draw order; hit tests return indexes into this list.
    /// </summary>
    private IReadOnlyList<PassageGraphNodePlacement> _nodeHits = [];
    private Rect _worldContentRect;
    /// <summary>
    /// Index into `_nodeHits` of the highlighted node, or -1 when none is highlighted.
    /// </summary>
    private int _hoverOrdinal = -1;
    /// <summary>
    /// Index of the node an armed press landed on, or -1; read once by `HandleClick`.
    /// </summary>
    private int _pressIndex = -1;

    public TagPassageGraphPane() : base(static () => new TimelineTree(), true)
    {
        InitializeComponent();
        // `RootCanvas` comes from the loaded markup, so `InitializeComponent` has to run first.
        ComposeChartLayers(RootCanvas);
    }

    protected override void OnProducerAttached(TagPassagesPaneViewModel viewModel)
    {
        ContentLayer.Click = HandleClick;
        ContentLayer.CapturedRelease = ClearPressedTarget;
        Hover = HandleHover;
        CameraOverlay.ViewCommands = StandardViewCommands(FitToContent);
    }

    /// <summary>
    /// Resetting press and hover here keeps no index or highlight alive after the view model goes.
    /// </summary>
    protected override void OnProducerDetached(TagPassagesPaneViewModel viewModel)
    {
        ContentLayer.CapturedRelease = null;
        CameraOverlay.ViewCommands = null;
        ClearPressedTarget();
        ClearHover();
    }

    /// <summary>Only a new passage set redraws the graph.</summary>
    protected override bool ShouldRebuild(PropertyChangedEventArgs e) =>
        e.PropertyName == nameof(TagPassagesPaneViewModel.SceneGroups);

    /// <summary>
    /// Both sides must be positive, so a flat or empty bounds rect is never offered for fitting.
    /// </summary>
    protected override bool HasFittableContent => _worldContentRect.Width > 0 && _worldContentRect.Height > 0;

    protected override void BuildBatch(TagPassagesPaneViewModel viewModel)
    {
        // The old hit list is about to be replaced, so indexes held for hover and press are
        // dropped first.
        ClearPressedTarget();
        ClearHover();
        _groupsBySceneId.Clear();
        var facts = new List<PassageGraphFact>();
        foreach (var group in viewModel.SceneGroups)
        {
            _groupsBySceneId[group.SceneDataId.Value] = group;
            foreach (var passage in group.Passages)
            {
                facts.Add(new PassageGraphFact(
                    group.SceneDataId.Value,
                    group.SceneIndex,
                    group.SceneHeaderText,
                    passage.Excerpt,
                    passage.Role,
                    passage.SourceKind,
                    passage.IsRelationship,
                    passage.TargetTagName,
                    passage.SignedDelta,
                    passage.TargetTagId,
                    passage.Comment));
            }
        }

        var palette = new PassageGraphPalette(
            AnalyticsPalette.PassageGraphNode().ToRgbaColor(),
            AnalyticsPalette.ContentSurface().ToRgbaColor(),
            AnalyticsPalette.PassageGraphEdge().ToRgbaColor(),
            AnalyticsPalette.LabelColor().ToRgbaColor(),
            AnalyticsPalette.RolePlant().ToRgbaColor(),
            AnalyticsPalette.RoleReveal().ToRgbaColor(),
            AnalyticsPalette.RoleMisdirect().ToRgbaColor(),
            AnalyticsPalette.RolePayoff().ToRgbaColor(),
            AnalyticsPalette.PassageGraphRelationshipAccent().ToRgbaColor());
        var built = PassageGraphBatchBuilder.Build(facts, palette, FontFamily.Name);
        _nodeHits = built.Nodes;
        _worldContentRect = built.ContentBounds;
        ContentVisual.Send(built.Batch);
        // A new passage set is fitted afresh; a theme repaint keeps the camera where it is.
        if (!IsThemeResync)
            RequestDeferredFit(FitToContent);
    }

    /// <summary>
    /// Bounds are inclusive on every edge, so a point exactly on a border counts as a hit.
    /// </summary>
    private int HitTestNode(double worldX, double worldY)
    {
        // Walk backwards so the node drawn last, on top, wins where rects overlap.
        for (var index = _nodeHits.Count - 1; index >= 0; index--)
        {
            var rect = _nodeHits[index].WorldRect;
            if (worldX >= rect.Left && worldX <= rect.Right && worldY >= rect.Top && worldY <= rect.Bottom)
                return index;
        }
        return -1;
    }

    private void HandleHover(double worldX, double worldY)
    {
        var hit = HitTestNode(worldX, worldY);
        // Staying on the same node, or staying off every node, sends nothing; moving to another
        // node clears the old effect first.
        if (hit == _hoverOrdinal)
            return;
        ClearHover();
        if (hit < 0)
            return;
        _hoverOrdinal = hit;
        var node = _nodeHits[hit];
        // The effect is keyed by the node's `Ordinal`, not by its hit index.
        ContentVisual.Send(new ChartEffectsMsg("hover", FocusSpec, new[] { NodeLinkChartBase.NodeKey(node.Ordinal) }));
        global::Avalonia.Controls.ToolTip.SetTip(this, node.Detail);
    }

    private void ClearHover()
    {
        // Guards against sending a clear message when nothing is highlighted.
        if (_hoverOrdinal < 0)
            return;
        _hoverOrdinal = -1;
        // A null spec with null keys under "hover" removes the highlight.
        ContentVisual.Send(new ChartEffectsMsg("hover", null, null));
        global::Avalonia.Controls.ToolTip.SetTip(this, null);
    }

    protected override void OnHoverExit() => ClearHover();

    protected override void ClearCommittedInteraction() => ClearPressedTarget();

    /// <summary>
    /// Returns false, leaving `_pressIndex` at -1, for empty space, note groups and passages
    /// without a relationship tag.
    /// </summary>
    protected override bool DispatchLeftPress(PointerPressedEventArgs eventArgs, double worldX, double worldY)
    {
        ClearPressedTarget();
        var hit = HitTestNode(worldX, worldY);
        if (hit < 0)
            return false;
        var node = _nodeHits[hit];
        // A scene opens in the editor; a passage is tappable only when it names a relationship tag.
        var actionable = node.IsScene
            ? _groupsBySceneId.TryGetValue(node.SceneId, out var group) && !group.IsNoteGroup
            : node.RelationshipTargetTagId is not null;
        if (!actionable)
            return false;
        _pressIndex = hit;
        // Arms a click from the press point; `ContentLayer.Click`, set to `HandleClick` on attach,
        // acts on it.
        ContentLayer.ArmClick(worldX, worldY, 4);
        return true;
    }

    private void HandleClick()
    {
        // The hit list can be rebuilt between press and click, so a stale index is dropped.
        if (_pressIndex < 0 || _pressIndex >= _nodeHits.Count)
        {
            ClearPressedTarget();
            return;
        }
        var node = _nodeHits[_pressIndex];
        ClearPressedTarget();
        // The press index is already cleared at this point, so no action can reuse it; with no
        // view model attached, a relationship click opens nothing.
        if (!node.IsScene && node.RelationshipTargetTagId is { } targetTagId)
            PaneViewModel?.OpenGraphRelationshipPeek(targetTagId);
        else if (node.IsScene && _groupsBySceneId.TryGetValue(node.SceneId, out var group))
            group.NavigateCommand.Execute(null);
    }

    private void ClearPressedTarget() => _pressIndex = -1;

    private void FitToContent()
    {
        // Repeats the size check because view commands can call this when nothing is fittable.
        if (Camera is not { } camera || _worldContentRect.Width <= 0 || _worldContentRect.Height <= 0)
            return;
        // Converts the stored bounds into an Avalonia rect for the camera.
        camera.AnimateToBounds(new global::Avalonia.Rect(_worldContentRect.Left, _worldContentRect.Top, _worldContentRect.Width, _worldContentRect.Height), 0.85);
    }
}
