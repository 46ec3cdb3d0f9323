using System;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.Core.CommandCore;
using Elvoro.Core.Ids;
using Elvoro.AppDomain.Corkboard;
using Elvoro.AvaloniaUI.Corkboard.ViewModels;
using Elvoro.AppDomain.Project;
using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Canvas.Composition.Support;
using AppImageAsset = Elvoro.AppDomain.GlobalSupport.Structures.ImageAsset;
using ItemColor = Elvoro.AppDomain.Workspace.Support.Properties.ItemColor;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Layers;

/// <summary>
/// Canvas layer for snippets and their connections. Renders each snippet at
/// its world position and draws a bezier from one snippet's edge to another
/// for every connection.
/// </summary>
internal sealed partial class SnippetLayer : CanvasLayer
{
    // ── Dependency properties ────────────────────────────────────────────

    /// <summary>DP-supplied corkboard; engine state is derived from it.</summary>
    public static readonly StyledProperty<CorkboardManager?> CorkboardProperty =
        AvaloniaProperty.Register<SnippetLayer, CorkboardManager?>(nameof(Corkboard));

    public new CorkboardManager? Corkboard
    {
        get => GetValue(CorkboardProperty);
        set => SetValue(CorkboardProperty, value);
    }

    public Elvoro.AvaloniaUI.Corkboard.ViewModels.CorkboardCanvasState CanvasState { get; set; } = new();

    /// <summary>Read-only view of the selected snippets for external consumers.</summary>
    public System.Collections.Generic.IReadOnlyCollection<Elvoro.AppDomain.Corkboard.Snippet> SelectedSnippets => _selected;

    /// <summary>
    /// A move is in progress when start bounds were captured for snippets or for background
    /// elements; either one is enough.
    /// </summary>
    private bool IsMoving   => _dragStartBounds.Count > 0 || _groupMoveBackgroundStart.Count > 0;
    private bool IsResizing => _resizeSnippet is not null;

    /// <summary>
    /// The snippet whose resize handles should be drawn, or <c>null</c> when handles must not show.
    /// Handles render for the snippet being resized, otherwise for the hovered handle target,
    /// and never while more than one snippet is selected.
    /// </summary>
    internal Elvoro.AppDomain.Corkboard.Snippet? ResizeHandleTarget =>
        _selected.Count > 1 ? null : (IsResizing ? _resizeSnippet : _hoveredSnippetHandleTarget);

    public bool IsConnecting => _connectSource is not null;

    /// <summary>True while a scene is about to be placed — drives the placement ghost.</summary>
    public bool IsPlacingScene => _placementTool == CorkboardPlacementTool.Scene;

    public CorkboardPlacementTool PlacementTool => _placementTool;

    /// <summary>Raised after every gesture/selection change so the host can enable buttons and context menus.</summary>
    public event Action? SelectionChanged;
    public event Action? PlacementToolChanged;

    /// <summary>A snippet currently being edited has its screen rect excluded from active-editor gesture regions.</summary>
    public Elvoro.AppDomain.Corkboard.Snippet? EditingSnippet
    {
        get => _editingSnippet;
        set
        {
            var previous = _editingSnippet;
            _editingSnippet = value;

            // Exclusion changes only when the snippet really changes, so setting the same snippet
            // again doesn't toggle it off and on. The redraw still always runs.
            if (!ReferenceEquals(previous, value))
            {
                if (previous is not null)
                    SetSnippetExcluded(previous, false);

                if (value is not null)
                    SetSnippetExcluded(value, true);
            }

            InvalidateVisual();
        }
    }

    // ── Command wiring ───────────────────────────────────────────────────

    protected override CommandManager? CommandManager => Corkboard.CommandManager;

    /// <summary>
    /// Every successful command rebuilds the render tree, so model edits show without a manual
    /// refresh.
    /// </summary>
    protected override void OnAfterExecute() => RebuildTree();

    public event Action<CommandError>? CommandFailed;

    protected override void OnCommandFailed(CommandError error) => CommandFailed?.Invoke(error);

    // ── Hit-test helpers ──────────────────────────────────────────────────

    /// <summary>True if the world point is empty corkboard canvas (no snippet, no resize handle, no background element).</summary>
    public bool IsEmptyAt(double worldX, double worldY)
    {
        if (HitTestSnippet(worldX, worldY) is not null) return false;
        if (HitTestResizeHandle(worldX, worldY) is not null) return false;
        if (HitBackground(worldX, worldY) is not null) return false;
        return true;
    }

    public event Action<Elvoro.AppDomain.Corkboard.Snippet>? EditRequested;
    public event Action<Elvoro.AppDomain.Corkboard.Snippet, Avalonia.Point>? ContextRequested;
    public event Action<Elvoro.AppDomain.Corkboard.SnippetConnection, Avalonia.Point>? ConnectionContextRequested;

    // ── Tree construction ────────────────────────────────────────────────

    public void RebuildTree()
    {
        CanvasState.Rebuild(Corkboard!);
        RefreshCompositor();
    }

    public void Refresh()
    {
        // The interaction is cancelled before rebuilding so a drag or resize can't keep acting on
        // snippets that were just removed.
        CancelActiveInteraction();
        RebuildTree();
        // Pruning runs after the rebuild so it compares against the board as it is now; selected
        // items that were deleted elsewhere are dropped.
        PruneSelectionToLiveBoard();
        InvalidateVisual();
    }

    private void PruneSelectionToLiveBoard()
    {
        var changed = false;
        if (_selected.Count > 0)
        {
            var liveSnippets = new System.Collections.Generic.HashSet<Elvoro.AppDomain.Corkboard.Snippet>(Corkboard!.GetAllSnippets());
            changed |= _selected.RemoveWhere(snippet => !liveSnippets.Contains(snippet)) > 0;
        }

        if (_selectedBackgrounds.Count > 0)
        {
            var liveBackgrounds = new System.Collections.Generic.HashSet<Elvoro.AppDomain.Corkboard.CorkboardBackgroundElement>(
                Corkboard!.BackgroundElements);
            changed |= _selectedBackgrounds.RemoveWhere(element => !liveBackgrounds.Contains(element)) > 0;
            // When the primary background element is gone, the first remaining one takes its
            // place, or null if none are left.
            if (_selectedBackground is not null && !liveBackgrounds.Contains(_selectedBackground))
                _selectedBackground = _selectedBackgrounds.FirstOrDefault();
        }

        // Listeners are notified only when something was actually removed, which avoids extra
        // SelectionChanged work on each refresh.
        if (!changed)
            return;

        SendCorkboardEffects();
        InvalidateVisual();
    }

    // ── Selection API ────────────────────────────────────────────────────

    public void SelectOnly(Elvoro.AppDomain.Corkboard.Snippet snippet)
    {
        ClearBackgroundSelection();
        _selected.Clear();
        _selected.Add(snippet);
        SendCorkboardEffects();
        InvalidateVisual();
    }

    /// <summary>Ctrl+A — every snippet and background element.</summary>
    public void SelectAll()
    {
        ClearBackgroundSelection();
        _selected.Clear();
        // ClearBackgroundSelection runs first, so the background set holds only current elements
        // before they are all added.
        foreach (var snippet in Corkboard!.GetAllSnippets())
            _selected.Add(snippet);
        foreach (var element in Corkboard.BackgroundElements)
            _selectedBackgrounds.Add(element);
        _selectedBackground = _selectedBackgrounds.FirstOrDefault();
        SendCorkboardEffects();
        InvalidateVisual();
    }

    // ── Edits backed by commands ─────────────────────────────────────────

    public void RecolorSelected(ItemColor newColor)
    {
        if (_selected.Count == 0 && !HasBackgroundSelection) return;

        var snippetChanges = new System.Collections.Generic.List<(System.Guid snippetId, ItemColor newColor)>();
        foreach (var snippet in _selected)
            snippetChanges.Add((snippet.Id.Value, newColor));

        var backgroundChanges = new System.Collections.Generic.List<(System.Guid backgroundId, ItemColor newColor)>();
        foreach (var backgroundElement in _selectedBackgrounds)
            backgroundChanges.Add((backgroundElement.Id, newColor));

        ExecuteAndRefresh(BuildRecolorCommand(snippetChanges, backgroundChanges));
    }

    private Command BuildRecolorCommand(
        System.Collections.Generic.IReadOnlyList<(System.Guid snippetId, ItemColor newColor)> snippetChanges,
        System.Collections.Generic.IReadOnlyList<(System.Guid backgroundId, ItemColor newColor)> backgroundChanges)
    {
        // Each branch produces one command, so a mixed recolour undoes in a single step. Callers
        // guarantee at least one list is non-empty.
        if (snippetChanges.Count > 0 && backgroundChanges.Count > 0)
            return new Elvoro.Commands.AppDomain.Snippets.CorkboardMixedRecolorCommand(() => Corkboard!, snippetChanges, backgroundChanges);
        if (snippetChanges.Count > 0)
            return new Elvoro.Commands.AppDomain.Snippets.SnippetRecolorCommand(Corkboard!, snippetChanges);
        return new Elvoro.Commands.AppDomain.Snippets.CorkboardBackgroundColorManyCommand(() => Corkboard!, backgroundChanges);
    }

    /// <summary>Arrow-key nudge of the selected snippets and background elements.</summary>
    public void NudgeSelected(int deltaX, int deltaY)
    {
        // Guid keys mean each snippet or background element is entered once, however the selection
        // set iterates.
        if (_selected.Count == 0 && _selectedBackgrounds.Count == 0) return;

        var map = new System.Collections.Generic.Dictionary<System.Guid, (Elvoro.VisualCore.Geometry.Rect oldBounds, Elvoro.VisualCore.Geometry.Rect newBounds)>();
        foreach (var snippet in _selected)
            map[snippet.Id.Value] = (snippet.Bounds, OffsetRect(snippet.Bounds, deltaX, deltaY));

        var backgroundMap = new System.Collections.Generic.Dictionary<System.Guid, (Elvoro.VisualCore.Geometry.Rect oldBounds, Elvoro.VisualCore.Geometry.Rect newBounds)>();
        foreach (var backgroundElement in _selectedBackgrounds)
            backgroundMap[backgroundElement.Id] = (backgroundElement.Bounds, OffsetRect(backgroundElement.Bounds, deltaX, deltaY));

        ExecuteAndRefresh(BuildMoveCommand(map, backgroundMap));
    }

    public void DeleteSelected()
    {
        if (_selected.Count == 0 && !HasBackgroundSelection) return;

        var snippetIds = new System.Collections.Generic.List<SnippetId>();
        foreach (var snippet in _selected)
            snippetIds.Add(snippet.Id);
        var backgroundElements = new System.Collections.Generic.List<CorkboardBackgroundElement>(_selectedBackgrounds);

        // The selection is kept when the delete command fails, so the user still sees what was not
        // removed.
        if (!ExecuteAndRefresh(BuildDeleteCommand(snippetIds, backgroundElements)))
            return;

        _selected.Clear();
        ClearBackgroundSelection();
        SendCorkboardEffects();
    }

    private Command BuildDeleteCommand(
        System.Collections.Generic.IReadOnlyList<SnippetId> snippetIds,
        System.Collections.Generic.IReadOnlyList<CorkboardBackgroundElement> backgroundElements)
    {
        if (snippetIds.Count > 0 && backgroundElements.Count > 0)
            return new Elvoro.Commands.AppDomain.Snippets.CorkboardMixedRemoveCommand(() => Corkboard!, snippetIds, backgroundElements);

        // With no snippet ids this path builds the background-only command, which DeleteSelected
        // reaches only when background elements are selected.
        return snippetIds.Count > 0
            ? new Elvoro.Commands.AppDomain.Snippets.SnippetRemoveCommand(() => Corkboard!, snippetIds)
            : new Elvoro.Commands.AppDomain.Snippets.CorkboardBackgroundRemoveManyCommand(() => Corkboard!, backgroundElements);
    }

    /// <summary>Drops the current snippet and background selection.</summary>
    public void ClearSelection()
    {
        if (_selected.Count == 0 && !HasBackgroundSelection) return;

        _selected.Clear();
        ClearBackgroundSelection();
        SendCorkboardEffects();
        InvalidateVisual();
    }

    public void EnterPlaceMode()
    {
        // Calling this while already placing a scene cancels placement, so the same button toggles
        // the mode on and off.
        if (IsPlacingScene)
        {
            CancelPlaceScene();
            return;
        }

        CancelBackgroundPlacementPreview();
        SetPlacementTool(CorkboardPlacementTool.Scene);
        // The ghost starts at the last hover point so it appears at once, before the pointer
        // moves.
        _placePreviewWorld = new Avalonia.Point(_hoverWorldX, _hoverWorldY);
        Focus();
        InvalidateVisual();
    }

    private void SetPlacementTool(CorkboardPlacementTool tool)
    {
        // The cursor is set again even when the tool hasn't changed, but PlacementToolChanged
        // fires only on a real change.
        if (_placementTool == tool)
        {
            Cursor = tool == CorkboardPlacementTool.None ? Cursor.Default : CrosshairCursor;
            return;
        }

        _placementTool = tool;
        Cursor = tool == CorkboardPlacementTool.None ? Cursor.Default : CrosshairCursor;
        PlacementToolChanged?.Invoke();
    }

    // ── Image snippets ───────────────────────────────────────────────────

    /// <summary>
    /// Creates an image snippet bound to <paramref name="asset"/>, centred in the viewport, and
    /// selects it. The snippet takes its size from the source dimensions; its colour comes from the
    /// active theme's palette.
    /// </summary>
    public void AddImageSnippet(AppImageAsset asset)
    {
        var (width, height) = ImageSnippetSize(asset);

        var (centreX, centreY) = ViewportCentreWorld();
        // The top-left corner is rounded to whole world units. For example, centre 500 and width
        // 240 give x = 380.
        var x = (int)System.Math.Round(centreX - width / 2d);
        var y = (int)System.Math.Round(centreY - height / 2d);

        var snippet = Elvoro.AppDomain.Corkboard.Snippet.CreateImage(asset, DefaultSnippetColor());
        snippet.Bounds = new Elvoro.VisualCore.Geometry.Rect((x, y), width, height);

        var board = Corkboard!;
        // The board is captured once so the add command always refers to this corkboard, even if
        // the property changes later.
        if (!ExecuteAndRefresh(new Elvoro.Commands.AppDomain.Snippets.SnippetAddCommand(() => board, new[] { snippet })))
            return;

        // The new snippet is selected only after the add succeeds.
        SelectOnly(snippet);
    }

    /// <summary>
    /// Display size of <paramref name="asset"/>: its source dimensions scaled so the longest side
    /// matches the snippet size cap. A missing/unreadable source falls back to a landscape default
    /// so the item still appears.
    /// </summary>
    private (int Width, int Height) ImageSnippetSize(AppImageAsset asset)
    {
        var source = _imageStore.SourceDimensions(asset);
        int naturalW = source?.Width ?? 0;
        int naturalH = source?.Height ?? 0;

        const int maxSnippetSide = 240;
        const int fallbackSnippetSize = 160;
        const int minSnippetSide = 60;
        const int minSnippetHeight = 40;

        // A missing or zero source size gives a 160×100 card.
        if (naturalW <= 0 || naturalH <= 0)
            return (fallbackSnippetSize, fallbackSnippetSize - 60); // landscape fallback

        // Scale the longest side to the cap, keeping the aspect ratio.
        var scale = maxSnippetSide / (double)System.Math.Max(naturalW, naturalH);
        // For a 1200×600 source the scale is 0.2, giving 240×120. For a 4000×100 strip it gives
        // 240×6, which is raised to the minimum height of 40.
        var w = (int)System.Math.Round(naturalW * scale);
        var h = (int)System.Math.Round(naturalH * scale);
        return (System.Math.Max(minSnippetSide, w), System.Math.Max(minSnippetHeight, h));
    }

    /// <summary>
    /// Canvas-linking authoring mode from the UI — smart: if exactly one snippet is
    /// selected, draft its link immediately; otherwise arm the click-to-pick flow.
    /// </summary>
    public void BeginConnectMode()
    {
        if (_selected.Count == 1)
        {
            // The loop only takes the one element, because a HashSet has no indexer.
            foreach (var only in _selected) { BeginConnect(only); break; }
        }
        else
        {
            // With zero or several snippets selected, the next click picks the link source
            // instead.
            _armingConnect = true;
            Cursor = new Cursor(StandardCursorType.Cross);
        }
        Focus();
        InvalidateVisual();
    }

    public void BeginConnect(Elvoro.AppDomain.Corkboard.Snippet source)
    {
        _armingConnect = false;
        _connectSource = source;
        // The preview starts at the source's centre, so no line appears until the cursor moves.
        _connectCursorWorld = ConnectionAnchorMath.Center(source.Bounds);
        InvalidateVisual();
    }

    public void DeleteConnection(Elvoro.AppDomain.Corkboard.SnippetConnection connection)
    {
        ExecuteAndRefresh(new Elvoro.Commands.AppDomain.Snippets.SnippetDisconnectCommand(
            Corkboard, new[] { connection }));
    }

    // ── Helpers ──────────────────────────────────────────────────────────

    /// <summary>
    /// Returns the snippet's screen-space rect using the canvas view model's offset and scale.
    /// </summary>
    public Avalonia.Rect GetSnippetScreenRect(Elvoro.AppDomain.Corkboard.Snippet snippet)
    {
        // With no canvas view model, this returns an empty rect at the origin.
        if (CanvasVm is null) return default;
        return ScreenDraw.ToScreen(snippet.Bounds, CanvasVm.OffsetX, CanvasVm.OffsetY, CanvasVm.Scale);
    }

    // ── Connection bezier anchors ────────────────────────────────────────
    //
    // Connection anchors/controls are computed from the snippets' bounds by ConnectionAnchorMath.

    /// <summary>The box edge facing a cursor position — connection-preview anchoring.</summary>
    private static Point SnippetAnchorToward(Elvoro.AppDomain.Corkboard.Snippet snippet, Point target) =>
        ConnectionAnchorMath.AnchorToward(snippet.Bounds, target);

    private static (Point From, Point To) SnippetConnectionAnchors(Elvoro.AppDomain.Corkboard.Snippet from, Elvoro.AppDomain.Corkboard.Snippet to) =>
        ConnectionAnchorMath.ConnectionAnchors(from.Bounds, to.Bounds);

    private static (Point C1, Point C2) SnippetConnectionControls(Elvoro.AppDomain.Corkboard.Snippet from, Elvoro.AppDomain.Corkboard.Snippet to) =>
        ConnectionAnchorMath.ConnectionControls(from.Bounds, to.Bounds);

    private static Elvoro.VisualCore.Geometry.Rect NormalizedRect(Point a, Point b)
    {
        // Corners are rounded to whole world units, so the rubber band and hit tests use integer
        // bounds.
        var left = (int)System.Math.Round(System.Math.Min(a.X, b.X));
        var top = (int)System.Math.Round(System.Math.Min(a.Y, b.Y));
        var right = (int)System.Math.Round(System.Math.Max(a.X, b.X));
        var bottom = (int)System.Math.Round(System.Math.Max(a.Y, b.Y));
        return new Elvoro.VisualCore.Geometry.Rect(left, top, right, bottom);
    }

    /// <summary>
    /// Random colour pulled from the active theme's palette; the fallback colour
    /// only fires when no palette is loaded or the palette is empty.
    /// </summary>
    private ItemColor DefaultSnippetColor()
    {
        var palette = GetValue(CorkboardProperty)?.ActiveTheme?.Palette;
        // The colour is chosen at random on each call, so consecutive image snippets can differ in
        // colour.
        return palette is { Count: > 0 }
            ? palette[System.Random.Shared.Next(palette.Count)]
            : FallbackSnippetColor;
    }

    // ── Resize handle rendering ──────────────────────────────────────────

    private void DrawResizeHandles(DrawingContext context, Elvoro.AppDomain.Corkboard.Snippet snippet, double offsetX, double offsetY, double scale) =>
        DrawResizeHandles(context, EffectiveBounds(snippet), offsetX, offsetY, scale);

    private void DrawResizeHandles(DrawingContext context, Elvoro.VisualCore.Geometry.Rect bounds, double offsetX, double offsetY, double scale)
    {
        var screen = ScreenDraw.ToScreen(bounds, offsetX, offsetY, scale);
        // The 48 px limit is in screen pixels, so handles drop away when zoomed out even though
        // the world size stays the same.
        if (screen.Width < 48 || screen.Height < 48) return; // too small to touch, no point drawing

        const double half = 4;       // handle is an 8×8 square centred on the bbox corner
        var pen = _handlePen;

        // A handle draws only when the cursor is close to it.
        var (hsx, hsy) = Elvoro.VisualCore.Geometry.WorldViewport.WorldToScreen(
            _hoverWorldX,
            _hoverWorldY,
            offsetX,
            offsetY,
            scale);
        // Distances are compared as squares to avoid a square root; 32 px from the cursor makes
        // 1024.
        const double proximitySquared = 32.0 * 32.0; // 32 screen px

        DrawHandleIfNear(context, screen.Left, screen.Top, half, pen, hsx, hsy, proximitySquared);
        DrawHandleIfNear(context, screen.Right, screen.Top, half, pen, hsx, hsy, proximitySquared);
        DrawHandleIfNear(context, screen.Left, screen.Bottom, half, pen, hsx, hsy, proximitySquared);
        DrawHandleIfNear(context, screen.Right, screen.Bottom, half, pen, hsx, hsy, proximitySquared);

        // Edge bars at the midpoints.
        var midX = (screen.Left + screen.Right) / 2;
        var midY = (screen.Top + screen.Bottom) / 2;

        // Horizontal bars on the top and bottom edges are 20×7 px, and vertical bars on the left
        // and right are 7×20, centred on each edge midpoint.
        DrawEdgeBarIfNear(context, midX, screen.Top, 10, 3.5, pen, hsx, hsy, proximitySquared);
        DrawEdgeBarIfNear(context, midX, screen.Bottom, 10, 3.5, pen, hsx, hsy, proximitySquared);
        DrawEdgeBarIfNear(context, screen.Left, midY, 3.5, 10, pen, hsx, hsy, proximitySquared);
        DrawEdgeBarIfNear(context, screen.Right, midY, 3.5, 10, pen, hsx, hsy, proximitySquared);
    }
    private void DrawHandleIfNear(DrawingContext context, double cx, double cy, double half, IPen pen,
        double hsx, double hsy, double proximitySquared)
    {
        if (!IsNear(hsx - cx, hsy - cy, proximitySquared)) return;
        context.DrawRectangle(HandleFillBrush, pen, new Rect(cx - half, cy - half, half * 2, half * 2));
    }

    private void DrawEdgeBarIfNear(DrawingContext context, double cx, double cy, double halfW, double halfH, IPen pen,
        double hsx, double hsy, double proximitySquared)
    {
        if (!IsNear(hsx - cx, hsy - cy, proximitySquared)) return;
        context.DrawRectangle(HandleFillBrush, pen,
            new Rect(cx - halfW, cy - halfH, halfW * 2, halfH * 2), 3, 3);
    }

    private static bool IsNear(double dx, double dy, double proximitySquared) =>
        dx * dx + dy * dy <= proximitySquared;

    // ── Bezier geometry ──────────────────────────────────────────────────

    /// <summary>Draws the connection through its stream geometry.</summary>
    private void DrawConnection(DrawingContext context, Point fromWorld, Point toWorld,
        double offsetX, double offsetY, double scale, IPen pen)
    {
        context.DrawGeometry(null, pen, BuildConnectionGeometry(fromWorld, toWorld, offsetX, offsetY, scale));
    }

    /// <summary>Screen-space stream geometry for one connection.</summary>
    private static Avalonia.Media.StreamGeometry BuildConnectionGeometry(
        Point fromWorld, Point toWorld, double offsetX, double offsetY, double scale)
    {
        // World-space controls land on screen exactly (pan/zoom are translate+uniform scale),
        // so project the world anchors and controls.
        var (c1World, c2World) = ConnectionAnchorMath.PreviewBezierControls(fromWorld, toWorld);
        // Anchors and controls are projected from world space, so the curve keeps its shape at any
        // pan and zoom.
        var fromS = ToScreenPoint(fromWorld, offsetX, offsetY, scale);
        var c1 = ToScreenPoint(c1World, offsetX, offsetY, scale);
        var c2 = ToScreenPoint(c2World, offsetX, offsetY, scale);
        var toS = ToScreenPoint(toWorld, offsetX, offsetY, scale);

        var geometry = new Avalonia.Media.StreamGeometry();
        using var ctx = geometry.Open();
        // The figure is open and unfilled, so only a stroke is drawn and the ends are never closed
        // back together.
        ctx.BeginFigure(fromS, false);
        ctx.CubicBezierTo(c1, c2, toS);
        ctx.EndFigure(false);
        return geometry;
    }

    private static Point ToScreenPoint(Point world, double offsetX, double offsetY, double scale)
    {
        var (sx, sy) = Elvoro.VisualCore.Geometry.WorldViewport.WorldToScreen(world.X, world.Y, offsetX, offsetY, scale);
        return new Point(sx, sy);
    }
}
