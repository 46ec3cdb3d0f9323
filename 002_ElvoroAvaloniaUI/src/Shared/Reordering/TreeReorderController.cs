/*
 * Lets a user drag rows of a TreeView or ListBox, or of a registered external source control, to
 * reorder them, and turns the gesture into one Reorder call on an IReorderTarget. A left press on
 * a row arms the gesture by recording the node, container, row index and selection. Moving past
 * DragThreshold starts the drag: the pointer is captured, dragged rows are dimmed and Escape is
 * hooked. Each later move maps the pointer to a row, a zone and a list of nested candidates,
 * checks the chosen drop with CanReorder (cached per target and placement), and draws an insertion
 * line or a folder ring on the adorner layer. Release commits the last valid drop, while capture
 * loss, detaching, Escape or a move with the button up cancels; EndDrag resets all gesture state
 * before calling Reorder. The TreeReorder orientation and wrapping settings decide which axis
 * every measurement uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvoro.AvaloniaUI.Interactivity;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Elvoro.AvaloniaUI.Shared.Reordering;

using Canvas = Avalonia.Controls.Canvas;

/// <summary>Owns the pointer gesture and drop-target resolution for one tree or list.</summary>
internal sealed class TreeReorderController : IDisposable
{
    /// <summary>
    /// Result of RowUnder: the row the drop is relative to, its node and placement, the coordinate
    /// of the insertion line along the flow axis (an X value when horizontal), the line's left
    /// edge, and a container to outline instead of drawing a line.
    /// </summary>
    private readonly record struct DropResolve(
        Control Target,
        IReorderNode Node,
        ReorderPlacement Placement,
        double LineY,
        double Indent,
        Control? RingFolder);

    /// <summary>
    /// Direction of travel through the item order, used only to split a row that cannot take an
    /// Into drop into Before or After when half-row placement is off.
    /// </summary>
    private enum DragDirection
    {
        Unknown,
        Decreasing,
        Increasing,
    }

    /// <summary>
    /// Part of the hovered row under the pointer; Into is produced only for containers that accept
    /// an Into drop for the current dragged ids.
    /// </summary>
    private enum RowDropZone
    {
        Before,
        Into,
        After,
    }

    /// <summary>
    /// How long the pointer must stay on an Into drop over a collapsed TreeViewItem before it is
    /// expanded.
    /// </summary>
    private static readonly TimeSpan AutoExpandDelay = TimeSpan.FromMilliseconds(600);
    private static readonly Cursor ProhibitedDropCursor = new(StandardCursorType.No);
    /// <summary>
    /// Resolved as a dynamic resource so the line, dot and ring follow theme changes.
    /// </summary>
    private const string AccentBrushKey = "ChromeAccentBrush";
    private const double IndicatorLineThickness = 2.0;
    private const double IndicatorDotSize = 7.0;
    private const double IndicatorDotHorizontalOffset = 3.0;
    private const double IndicatorDotVerticalOffset = 4.0;
    /// <summary>
    /// Adorner elements are built lazily by EnsureAdorner; they stay null when the control has no
    /// adorner layer, and the drawing methods then do nothing.
    /// </summary>
    private AdornerLayer? _layer;
    private Canvas? _adornerHost;
    private Rectangle? _line;
    private Ellipse? _lineDot;
    private Border? _folderRing;
    /// <summary>
    /// ScrollZone is the band in pixels at the top and bottom edges where AutoScroll acts;
    /// ScrollStep is the largest scroll per pointer move.
    /// </summary>
    private const double ScrollZone = 36;
    private const double ScrollStep = 18;
    /// <summary>
    /// Fractions of a container's header length: below 0.25 is Before, 0.25 to 0.75 is Into, above
    /// is After. For a 40 px header that is 0–10 Before, 10–30 Into, 30–40 After.
    /// </summary>
    private const double ContainerDirectDropStart = 0.25;
    private const double ContainerDirectDropEnd = 0.75;
    private const double HalfRowPlacementBoundary = 0.5;
    /// <summary>
    /// Used by LevelIndent when no nested row can be measured.
    /// </summary>
    private const double FallbackLevelIndent = 19.0;
    /// <summary>
    /// Keeps an element of the given size inside [0, extent]; when extent is smaller than size it
    /// is pinned to 0. Example: position 98, extent 100, size 7 gives 93.
    /// </summary>
    private static double FitIndicator(double position, double extent, double size)
        => Math.Clamp(position, 0.0, Math.Max(0.0, extent - size));
    /// <summary>
    /// In vertical mode this draws a horizontal line from `left` to the right edge at y, with a dot
    /// at its start. In horizontal mode `y` carries an X coordinate and the line is vertical,
    /// spanning the full height, or only the target's row height when wrapping.
    /// </summary>
    private void DrawInsertionLine(double left, double y, Control? target = null)
    {
        EnsureAdorner();
        if (_line is null) return;
        if (IsHorizontal)
        {
            Canvas.SetLeft(_line, FitIndicator(y - (IndicatorLineThickness / 2), _control.Bounds.Width, IndicatorLineThickness));
            // rowTop stays null when not wrapping, when no target is given, or when the target
            // cannot be translated, and the line then spans the whole control height.
            var rowTop = IsWrapping && target is not null
                ? target.TranslatePoint(new Point(0, 0), _control)?.Y
                : (double?)null;
            Canvas.SetTop(_line, rowTop ?? 0);
            _line.Width = IndicatorLineThickness;
            _line.Height = rowTop is null ? _control.Bounds.Height : target!.Bounds.Height;
            _line.IsVisible = true;
            if (_lineDot is not null)
            {
                Canvas.SetLeft(_lineDot,
                    FitIndicator(y - IndicatorDotVerticalOffset, _control.Bounds.Width, IndicatorDotSize));
                Canvas.SetTop(_lineDot,
                    FitIndicator((rowTop ?? 0) - IndicatorDotHorizontalOffset, _control.Bounds.Height,
                        IndicatorDotSize));
                _lineDot.IsVisible = true;
            }
            return;
        }
        // The line starts at the drop depth's indent and runs to the right edge, so deeper drops
        // show shorter lines.
        var lineLeft = Math.Clamp(left, 0.0, _control.Bounds.Width);
        Canvas.SetLeft(_line, lineLeft);
        Canvas.SetTop(_line, FitIndicator(y - (IndicatorLineThickness / 2), _control.Bounds.Height,
            IndicatorLineThickness));
        _line.Width = Math.Max(0, _control.Bounds.Width - lineLeft);
        _line.Height = IndicatorLineThickness;
        _line.IsVisible = true;
        if (_lineDot is not null)
        {
            Canvas.SetLeft(_lineDot,
                FitIndicator(lineLeft - IndicatorDotHorizontalOffset, _control.Bounds.Width, IndicatorDotSize));
            Canvas.SetTop(_lineDot,
                FitIndicator(y - IndicatorDotVerticalOffset, _control.Bounds.Height, IndicatorDotSize));
            _lineDot.IsVisible = true;
        }
    }
    private void HideLine()
    {
        if (_line is not null) _line.IsVisible = false;
        if (_lineDot is not null) _lineDot.IsVisible = false;
    }
    /// <summary>
    /// Outlines only the container's header, from 4 px left of its content to the control's right
    /// edge, so expanded children are not enclosed.
    /// </summary>
    private void ShowFolderRing(Control container)
    {
        EnsureAdorner();
        if (_folderRing is null) return;

        var point = container.TranslatePoint(new Point(0, 0), _control);
        // Nothing is shown when the container is not in the control's visual tree.
        if (point is not { } origin) return;

        var left = Math.Max(0.0, ContentLeft(container) - 4.0);
        Canvas.SetLeft(_folderRing, left);
        Canvas.SetTop(_folderRing, origin.Y);
        _folderRing.Width = Math.Max(0.0, _control.Bounds.Width - left);
        _folderRing.Height = HeaderHeight(container);
        _folderRing.IsVisible = true;
    }
    private void HideFolderRing()
    {
        if (_folderRing is not null) _folderRing.IsVisible = false;
    }
    private void ClearFeedback()
    {
        HideLine();
        HideFolderRing();
    }
    /// <summary>
    /// Runs once, guarded by _adornerHost. Children are added ring, line, dot, so the dot draws on
    /// top. Every element has hit testing off so the indicators never capture the InputHitTest done
    /// in RowAndZone.
    /// </summary>
    private void EnsureAdorner()
    {
        if (_adornerHost is not null) return;
        _layer = AdornerLayer.GetAdornerLayer(_control);
        if (_layer is null) return;
        _line = new Rectangle
        {
            Height = IndicatorLineThickness,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        _line.Bind(Shape.FillProperty, new DynamicResourceExtension(AccentBrushKey));
        _lineDot = new Ellipse
        {
            Width = IndicatorDotSize,
            Height = IndicatorDotSize,
            IsHitTestVisible = false,
            IsVisible = false,
        };
        _lineDot.Bind(Shape.FillProperty, new DynamicResourceExtension(AccentBrushKey));
        _folderRing = new Border
        {
            IsHitTestVisible = false,
            IsVisible = false,
            Background = null,
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(8),
        };
        _folderRing.Bind(Border.BorderBrushProperty, new DynamicResourceExtension(AccentBrushKey));
        _adornerHost = new Canvas { IsHitTestVisible = false };
        _adornerHost.Children.Add(_folderRing);
        _adornerHost.Children.Add(_line);
        _adornerHost.Children.Add(_lineDot);
        // Positions the canvas over _control, so coordinates from TranslatePoint(..., _control)
        // can be used directly as canvas positions.
        AdornerLayer.SetAdornedElement(_adornerHost, _control);
        _layer.Children.Add(_adornerHost);
    }
    readonly ItemsControl _control;
    readonly List<Control> _dimmed = [];
    /// <summary>
    /// Caches CanReorder results per (target, placement) for the current dragged ids; cleared at
    /// drag start, at drag end and around ResolveDropForTest so answers for another set of ids are
    /// never reused.
    /// </summary>
    readonly Dictionary<(Guid Id, ReorderPlacement Placement), bool> _dropValidity = [];
    /// <summary>
    /// Other controls whose presses start a drag of a single node into this control.
    /// </summary>
    readonly List<Control> _externalSources = [];
    Control? _autoExpandContainer;
    DispatcherTimer? _autoExpandTimer;
    Cursor? _cursorBeforeDrag;
    IPointer? _capturedPointer;
    bool _dragging;
    IReorderTarget? _handler;
    IReadOnlyList<Guid>? _ids;
    /// <summary>
    /// Measured level indent, cached per drag. The next field, _pending, holds the last valid drop
    /// under the pointer, which EndDrag commits on release.
    /// </summary>
    double? _levelIndent;
    (Guid Id, ReorderPlacement Placement)? _pending;
    Control? _pressedContainer;
    IReorderNode? _pressedNode;
    IReadOnlyList<IReorderNode>? _selectionAtPress;
    Point _pressPoint;
    /// <summary>
    /// -1 when nothing is pressed or when the press came from an external source.
    /// </summary>
    int _pressedIndex = -1;
    ScrollViewer? _scroller;
    TopLevel? _topLevel;
    /// <summary>
    /// Press is handled while tunnelling and skips presses already handled, so the controller sees
    /// a row press before the row's children do. Move and release also receive handled events, so
    /// the gesture continues even when child controls mark them handled.
    /// </summary>
    internal TreeReorderController(ItemsControl control)
    {
        _control = control;
        _control.AddHandler(
            InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel,
            handledEventsToo: false);
        _control.AddHandler(
            InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _control.AddHandler(
            InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Bubble,
            handledEventsToo: true);
        _control.PointerCaptureLost += OnCaptureLost;
        _control.DetachedFromVisualTree += OnDetached;
        // A drag source already set through TreeReorder is registered at construction.
        if (TreeReorder.GetDragSource(control) is { } attached)
            AttachExternalSource(attached);
    }
    bool IsHorizontal => TreeReorder.GetOrientation(_control) == Orientation.Horizontal;
    bool IsWrapping => IsHorizontal && TreeReorder.GetIsWrapping(_control);
    /// <summary>
    /// Cancels any active drag first, so opacity, cursor and capture are restored before the
    /// handlers are removed.
    /// </summary>
    public void Dispose()
    {
        EndDrag(commit: false);
        _control.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
        _control.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
        _control.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
        _control.PointerCaptureLost -= OnCaptureLost;
        _control.DetachedFromVisualTree -= OnDetached;
        // Iterates a copy because DetachExternalSource removes entries from _externalSources.
        foreach (var source in _externalSources.ToList()) DetachExternalSource(source);
    }
    internal void AttachExternalSource(Control source)
    {
        // Repeated attaches are ignored so the handlers are never added twice.
        if (_externalSources.Contains(source)) return;
        _externalSources.Add(source);
        source.AddHandler(
            InputElement.PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel,
            handledEventsToo: false);
        source.AddHandler(
            InputElement.PointerMovedEvent, OnMoved, RoutingStrategies.Tunnel,
            handledEventsToo: true);
        source.AddHandler(
            InputElement.PointerReleasedEvent, OnReleased, RoutingStrategies.Bubble,
            handledEventsToo: true);
    }
    internal void DetachExternalSource(Control source)
    {
        if (!_externalSources.Remove(source)) return;
        source.RemoveHandler(InputElement.PointerPressedEvent, OnPressed);
        source.RemoveHandler(InputElement.PointerMovedEvent, OnMoved);
        source.RemoveHandler(InputElement.PointerReleasedEvent, OnReleased);
    }
    void OnDetached(object? sender, VisualTreeAttachmentEventArgs e) => EndDrag(commit: false);

    /// <summary>
    /// Only arms the gesture; the drag itself begins in OnMoved once the threshold is passed.
    /// </summary>
    void OnPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_control).Properties.IsLeftButtonPressed) return;
        var fromExternalSource = sender is Control source
            && _externalSources.Contains(source);
        // For a ListBox external source the nearest ListBoxItem is used; otherwise the nearest
        // TreeViewItem or ListBoxItem above the press source.
        var container = fromExternalSource
            && sender is ListBox
            ? VisualTreeSearch.FindAncestor<Control>(e.Source, control => control is ListBoxItem)
            : ContainerUnder(e.Source as Visual);
        if (container?.DataContext is not IReorderNode node || !node.IsDragSource) return;
        // With a grip class set, only presses inside an element carrying that class start a drag.
        // Without one, presses on text boxes, buttons, combo boxes or sliders are left to those
        // controls. External sources ignore the grip class.
        var gripClass = fromExternalSource ? null : TreeReorder.GetGripClass(_control);
        if (gripClass is not null)
        {
            if (!HasAncestorClass(e.Source as Visual, gripClass)) return;
        }
        else if (IsInteractive(e.Source as Visual)) return;
        // The TreeReorder handler takes precedence over the DataContext; with neither, the press
        // arms nothing.
        _handler = TreeReorder.GetHandler(_control) ?? _control.DataContext as IReorderTarget;
        if (_handler is null) return;
        _pressPoint = e.GetPosition(_control);
        _pressedNode = node;
        _pressedContainer = container;
        _pressedIndex = fromExternalSource
            ? -1
            : OrderedContainers().ToList().IndexOf(container);
        // The press-time selection is kept only when more than one item is selected and the
        // pressed node is among them. An external-source drag always carries just its node, so
        // _ids is fixed here.
        var selected = fromExternalSource ? [] : SelectedNodes();
        _selectionAtPress = selected.Count > 1 && selected.Any(item => item.Id == node.Id) ? selected : null;
        _ids = fromExternalSource ? [node.Id] : null;
        _dragging = false;
    }
    /// <summary>
    /// A move with the left button up while armed cancels the gesture. After the threshold, every
    /// move re-resolves the drop.
    /// </summary>
    void OnMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedNode is null) return;
        if (!e.GetCurrentPoint(_control).Properties.IsLeftButtonPressed)
        {
            EndDrag(commit: false);
            return;
        }
        if (!_dragging)
        {
            if (!DragThreshold.Exceeded(e.GetPosition(_control), _pressPoint)) return;
            BeginDrag(e);
        }
        UpdateDrag(e.GetPosition(_control));
    }
    /// <summary>
    /// Release always asks to commit, but EndDrag commits only when a drag began and a valid drop
    /// is pending, so a plain click reorders nothing.
    /// </summary>
    void OnReleased(object? sender, PointerReleasedEventArgs e) => EndDrag(commit: true);
    void OnCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndDrag(commit: false);
    /// <summary>
    /// Hooked on the top level only while dragging. Escape is marked handled so it does not also
    /// reach other handlers.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        CancelActiveDrag();
    }

    /// <summary>
    /// Returns whether a gesture was armed or active when it was cancelled.
    /// </summary>
    internal bool CancelActiveDrag()
    {
        if (_pressedNode is null) return false;
        EndDrag(commit: false);
        return true;
    }

    /// <summary>
    /// Runs the drop resolution for given ids, row index and point without a pointer gesture, and
    /// returns the validated drop or null. The finally block resets the borrowed state so it cannot
    /// leak into a real drag.
    /// </summary>
    internal (Guid Id, ReorderPlacement Placement)? ResolveDropForTest(
        IReadOnlyList<Guid> draggedIds,
        int draggedRowIndex,
        Point point)
    {
        _handler = TreeReorder.GetHandler(_control) ?? _control.DataContext as IReorderTarget;
        _ids = draggedIds;
        _pressedIndex = draggedRowIndex;
        _dropValidity.Clear();
        _levelIndent = null;
        try
        {
            if (_handler is null || RowUnder(point) is not { } drop) return null;
            return IsValidDrop(drop.Node.Id, drop.Placement)
                ? (drop.Node.Id, drop.Placement)
                : null;
        }
        finally
        {
            _handler = null;
            _ids = null;
            _pressedIndex = -1;
            _dropValidity.Clear();
            _levelIndent = null;
        }
    }

    /// <summary>
    /// Ids come from the selection saved at press if there was one, otherwise from the current
    /// selection; CaptureIds returns only the pressed node when there is no multi-selection
    /// containing it.
    /// </summary>
    void BeginDrag(PointerEventArgs e)
    {
        _ids ??= CaptureIds(_pressedContainer!, _pressedNode!, _selectionAtPress ?? SelectedNodes());
        _dragging = true;
        _pending = null;
        _dropValidity.Clear();
        _levelIndent = null;
        // Saved so the prohibited cursor can be replaced by the original whenever a valid drop is
        // found and at drag end.
        _cursorBeforeDrag = _control.Cursor;
        // Capture keeps moves arriving when the pointer leaves the control; losing capture ends
        // the drag through OnCaptureLost.
        e.Pointer.Capture(_control);
        _capturedPointer = e.Pointer;
        _topLevel = TopLevel.GetTopLevel(_control);
        _topLevel?.AddHandler(
            InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel,
            handledEventsToo: false);
        // The first descendant ScrollViewer is the one AutoScroll moves.
        _scroller = _control.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        foreach (var container in OrderedContainers())
        {
            if (container.DataContext is IReorderNode item
                && _ids?.Contains(item.Id) == true)
            {
                container.Opacity = 0.5;
                _dimmed.Add(container);
            }
        }
        // When no row in this control matches the dragged ids, for example when the press came
        // from an external source, the pressed container is dimmed instead.
        if (_dimmed.Count == 0 && _pressedContainer is { } fallback)
        {
            fallback.Opacity = 0.5;
            _dimmed.Add(fallback);
        }
    }

    /// <summary>
    /// Auto-scroll runs before the bounds check so holding the pointer near or past an edge still
    /// scrolls. Every rejected case clears the pending drop, shows the prohibited cursor and hides
    /// the indicators.
    /// </summary>
    void UpdateDrag(Point pointInControl)
    {
        // Horizontal lists that do not wrap are never auto-scrolled vertically.
        if (!IsHorizontal || IsWrapping) AutoScroll(pointInControl.Y);
        if (pointInControl.X < 0 || pointInControl.Y < 0
            || pointInControl.X > _control.Bounds.Width
            || pointInControl.Y > _control.Bounds.Height)
        {
            _pending = null;
            _control.Cursor = ProhibitedDropCursor;
            ClearFeedback();
            return;
        }
        if (_handler is null || _ids is null)
        {
            _pending = null;
            _control.Cursor = ProhibitedDropCursor;
            ClearFeedback();
            return;
        }
        if (RowUnder(pointInControl) is not { } drop)
        {
            // With no rows at all, a fallback target lets the drop go Into that node, shown as a
            // short line near the top-left corner.
            if (OrderedContainers().Count == 0
                && TreeReorder.GetFallbackTarget(_control) is { } fallbackTarget)
            {
                var fallback = fallbackTarget();
                // Guid.Empty from the fallback delegate means there is no target.
                if (fallback != Guid.Empty && IsValidDrop(fallback, ReorderPlacement.Into))
                {
                    _pending = (fallback, ReorderPlacement.Into);
                    _control.Cursor = _cursorBeforeDrag;
                    HideFolderRing();
                    DrawInsertionLine(8.0, 4.0);
                    return;
                }
            }
            _pending = null;
            _control.Cursor = ProhibitedDropCursor;
            ClearFeedback();
            return;
        }
        if (!IsValidDrop(drop.Node.Id, drop.Placement))
        {
            _pending = null;
            _control.Cursor = ProhibitedDropCursor;
            ClearFeedback();
            return;
        }
        _pending = (drop.Node.Id, drop.Placement);
        _control.Cursor = _cursorBeforeDrag;
        // An Into drop on a container shows the ring instead of a line.
        if (drop.RingFolder is not null)
        {
            ShowFolderRing(drop.RingFolder);
            HideLine();
        }
        else
        {
            HideFolderRing();
            DrawInsertionLine(drop.Indent, drop.LineY, drop.Target);
        }
        // Keeping an Into drop keeps the expand timer; any other placement cancels it.
        if (drop.Placement == ReorderPlacement.Into) ScheduleAutoExpand(drop.Target);
        else CancelAutoExpand();
    }

    /// <summary>
    /// The commit request is captured before the reset, and Reorder runs last, so the controller is
    /// already idle when the handler acts on the new order.
    /// </summary>
    void EndDrag(bool commit)
    {
        var pending = _dragging && commit && _handler is not null && _ids is not null && _pending is { } request
            ? (_handler, _ids, request)
            : ((IReorderTarget, IReadOnlyList<Guid>, (Guid, ReorderPlacement))?)null;
        // The key handler was added only if a drag actually began.
        if (_dragging) _topLevel?.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
        _capturedPointer?.Capture(null);
        _capturedPointer = null;
        foreach (var container in _dimmed) container.Opacity = 1;
        _dimmed.Clear();
        ClearFeedback();
        CancelAutoExpand();
        _dropValidity.Clear();
        _pending = null;
        _control.Cursor = _cursorBeforeDrag;
        _cursorBeforeDrag = null;
        _dragging = false;
        _pressedNode = null;
        _pressedContainer = null;
        _selectionAtPress = null;
        _pressedIndex = -1;
        _ids = null;
        _handler = null;
        _topLevel = null;
        _scroller = null;
        if (pending is { } reorder)
            reorder.Item1.Reorder(reorder.Item2, reorder.Item3.Item1, reorder.Item3.Item2);
    }

    /// <summary>
    /// Compares the hovered row's index with the pressed row's: pressed 3 and hovered 5 gives
    /// Increasing. On the same row, or with an unknown index, the pointer's displacement since the
    /// press along the flow axis decides; wrapping lists use whichever axis moved more.
    /// </summary>
    DragDirection ResolveDragDirection(Control hoveredRow, Point pointInControl)
    {
        var hoveredIndex = OrderedContainers().ToList().IndexOf(hoveredRow);
        if (_pressedIndex >= 0 && hoveredIndex >= 0 && hoveredIndex != _pressedIndex)
            return hoveredIndex < _pressedIndex
                ? DragDirection.Decreasing
                : DragDirection.Increasing;

        var delta = pointInControl - _pressPoint;
        var axisDelta = IsWrapping && Math.Abs(delta.Y) > Math.Abs(delta.X)
            ? delta.Y
            : IsHorizontal ? delta.X : delta.Y;
        return axisDelta > 0 ? DragDirection.Increasing
            : axisDelta < 0 ? DragDirection.Decreasing
            : DragDirection.Unknown;
    }
    /// <summary>
    /// A multi-selection is reduced to rows at the pressed row's level, and every sibling from the
    /// first selected to the last selected is included. The pressed id always comes first. Example:
    /// siblings A B C D, A and C selected, C pressed gives [C, A, B].
    /// </summary>
    IReadOnlyList<Guid> CaptureIds(
        Control container, IReorderNode primary, IReadOnlyList<IReorderNode> selected)
    {
        if (selected.Count <= 1 || selected.All(n => n.Id != primary.Id))
            return [primary.Id];
        var selectedIds = selected.Select(n => n.Id).ToHashSet();
        var parent = ParentRow(container);
        var sameLevelRows = OrderedContainers()
            .Where(c => ParentRow(c) == parent)
            .Select(c => (IReorderNode)c.DataContext!)
            .ToList();
        var first = sameLevelRows.FindIndex(n => selectedIds.Contains(n.Id));
        var last = sameLevelRows.FindLastIndex(n => selectedIds.Contains(n.Id));
        if (first < 0) return [primary.Id];
        List<Guid> ids = [primary.Id];
        for (var i = first; i <= last; i++)
            if (sameLevelRows[i].Id != primary.Id) ids.Add(sameLevelRows[i].Id);
        return ids;
    }
    /// <summary>
    /// Nearest enclosing item row; null for top-level rows.
    /// </summary>
    static Control? ParentRow(Control row)
        => VisualTreeSearch.FindAncestor<Control>(row.GetVisualParent(), c => c is TreeViewItem or ListBoxItem);
    /// <summary>
    /// TreeView selection first, then ListBox selection; items that are not nodes are dropped, and
    /// other controls give an empty list.
    /// </summary>
    IReadOnlyList<IReorderNode> SelectedNodes()
        => (_control as TreeView)?.SelectedItems?.OfType<IReorderNode>().ToList()
        ?? (_control as ListBox)?.SelectedItems?.OfType<IReorderNode>().ToList()
        ?? [];
    /// <summary>
    /// Only collapsed TreeViewItems are scheduled. Staying on the same container keeps the running
    /// timer, so small moves do not restart the delay. The tick stops the timer before expanding,
    /// so it fires once.
    /// </summary>
    void ScheduleAutoExpand(Control container)
    {
        if (container is not TreeViewItem item || item.IsExpanded) { CancelAutoExpand(); return; }
        if (ReferenceEquals(_autoExpandContainer, container)) return;
        CancelAutoExpand();
        _autoExpandContainer = container;
        _autoExpandTimer = new DispatcherTimer { Interval = AutoExpandDelay };
        _autoExpandTimer.Tick +=
            (_, _) => { CancelAutoExpand(); item.IsExpanded = true; };
        _autoExpandTimer.Start();
    }
    void CancelAutoExpand()
    {
        _autoExpandTimer?.Stop();
        _autoExpandTimer = null;
        _autoExpandContainer = null;
    }
    /// <summary>
    /// Scroll speed grows with depth into the edge band: y = 0 scrolls 18 px up, y = 18 scrolls 9
    /// px. Scrolling happens only when a pointer move arrives.
    /// </summary>
    void AutoScroll(double y)
    {
        if (_scroller is not { } scroller) return;
        var height = _control.Bounds.Height;
        if (y < ScrollZone)
            scroller.Offset = new Vector(
                scroller.Offset.X, Math.Max(0, scroller.Offset.Y - ScrollStep * (1 - y / ScrollZone)));
        else if (y > height - ScrollZone)
            scroller.Offset = new Vector(
                scroller.Offset.X, scroller.Offset.Y + ScrollStep * (1 - (height - y) / ScrollZone));
    }
    static Control? ContainerUnder(Visual? source)
        => VisualTreeSearch.FindAncestor<Control>(source, c => c is TreeViewItem or ListBoxItem);
    static bool HasAncestorClass(Visual? source, string styleClass)
        => VisualTreeSearch.FindAncestor<Visual>(source, v => v.Classes.Contains(styleClass)) is not null;
    static bool IsInteractive(Visual? source)
        => VisualTreeSearch.FindAncestor<Visual>(source, v => v is TextBox or Button or ComboBox or Slider) is not null;
    /// <summary>
    /// Candidates run from the deepest drop outward. The loop moves to the next candidate while the
    /// pointer X is left of the midpoint between two indents. Example: row After at 60 and parent
    /// After at 41 give a boundary of 50.5, so X 45 picks the parent and X 55 keeps the row.
    /// Horizontal indents are all 0, so the first candidate always wins.
    /// </summary>
    DropResolve? RowUnder(Point p)
    {
        if (RowAndZone(p) is not { } located) return null;
        var (row, zone) = located;
        var candidates = BuildCandidates(row, zone);
        if (candidates.Count == 0) return null;
        var chosen = candidates[0];
        for (var i = 1; i < candidates.Count; i++)
        {
            var boundary = (Indent(chosen) + Indent(candidates[i])) / 2;
            if (p.X >= boundary) break;
            chosen = candidates[i];
        }
        if (chosen.Item1.DataContext is not IReorderNode chosenNode) return null;
        Control? ringFolder = null;
        // The ring also shows when the pointer is in the lower zone of an expanded container and
        // the drop resolved to before its first child, since that drop lands inside the folder.
        if (chosen.Item2 == ReorderPlacement.Into
            && chosen.Item1.DataContext is IReorderNode target
            && target.IsContainer)
            ringFolder = chosen.Item1;
        else if (row.DataContext is IReorderNode hoveredNode
            && hoveredNode.IsContainer
            && FirstChildRow(row) is { } firstChild
            && zone == RowDropZone.After
            && ReferenceEquals(chosen.Item1, firstChild)
            && chosen.Item2 == ReorderPlacement.Before)
            ringFolder = row;
        return new(chosen.Item1, chosenNode, chosen.Item2,
            LineYFor(chosen), Indent(chosen), ringFolder);
    }
    /// <summary>
    /// Before uses the row's leading edge; After and Into use its trailing edge. The result is in
    /// control coordinates, and it is an X value when horizontal.
    /// </summary>
    double LineYFor((Control, ReorderPlacement) chosen)
    {
        if (IsHorizontal)
        {
            var hoveredRight = chosen.Item2 is not ReorderPlacement.Before ? chosen.Item1.Bounds.Width : 0;
            return chosen.Item1.TranslatePoint(new Point(hoveredRight, 0), _control)?.X ?? 0;
        }

        var hoveredBottom = chosen.Item2 is not ReorderPlacement.Before ? chosen.Item1.Bounds.Height : 0;
        return chosen.Item1.TranslatePoint(new Point(0, hoveredBottom), _control)?.Y ?? 0;
    }
    (Control Row, RowDropZone Zone)? RowAndZone(Point point)
    {
        // A row hit directly is used first. Containers are measured over their header only, so the
        // rows of an expanded folder do not count as the folder's own zone.
        if (ContainerUnder(_control.InputHitTest(point) as Visual) is { } hit
            && hit.DataContext is IReorderNode hitNode
            && hit.TranslatePoint(new Point(0, 0), _control) is { } origin)
        {
            var length = IsHorizontal ? hit.Bounds.Width
                : hitNode.IsContainer ? HeaderHeight(hit) : hit.Bounds.Height;
            var position = IsHorizontal ? point.X - origin.X : point.Y - origin.Y;
            return (hit, ResolveRowDropZone(hitNode, position, length, hit, point));
        }

        // Otherwise the nearest row wins by distance to its span along the flow axis, or by 2D
        // distance when wrapping. With `<=` the later row in order wins ties, so a pointer past
        // the last row resolves to that row.
        Control? nearest = null;
        var nearestDistance = double.MaxValue;
        double nearestStart = 0, nearestLength = 0;
        foreach (var container in OrderedContainers())
        {
            if (container.TranslatePoint(new Point(0, 0), _control) is not { } rowOrigin) continue;
            var start = IsHorizontal ? rowOrigin.X : rowOrigin.Y;
            var position = IsHorizontal ? point.X : point.Y;
            var length = IsHorizontal ? container.Bounds.Width
                : container.DataContext is IReorderNode rowNode && rowNode.IsContainer
                    ? HeaderHeight(container)
                    : container.Bounds.Height;
            var axisDistance = DistanceToSpan(position, start, length);
            var distance = IsWrapping
                ? Math.Sqrt(
                    axisDistance * axisDistance
                    + Math.Pow(DistanceToSpan(point.Y, rowOrigin.Y, container.Bounds.Height), 2))
                : axisDistance;
            if (distance <= nearestDistance)
            {
                nearestDistance = distance;
                nearest = container;
                nearestStart = start;
                nearestLength = length;
            }
        }
        if (nearest is null) return null;
        // The local position can be negative or past the row length; zone resolution then yields
        // Before or After respectively.
        var localPosition = (IsHorizontal ? point.X : point.Y) - nearestStart;
        return (nearest, nearest.DataContext is IReorderNode item
            ? ResolveRowDropZone(item, localPosition, nearestLength, nearest, point)
            : RowDropZone.Before);
    }
    /// <summary>
    /// Zero inside the span, otherwise the gap to the nearer edge. With start 100 and length 20,
    /// positions 90, 110 and 130 give 10, 0 and 10.
    /// </summary>
    static double DistanceToSpan(double position, double start, double length)
        => position < start ? start - position : Math.Max(0, position - (start + length));
    /// <summary>
    /// The Into zone of a container yields only Into. A row that is not a drag source yields before
    /// its first child, or Into when it has none. The Before zone yields Before on the row, then
    /// Into and Before on each ancestor outward. The After zone first offers an expanded
    /// container's first child, or Into for a TreeViewItem container, then After on the row and
    /// Into and After on each ancestor.
    /// </summary>
    List<(Control, ReorderPlacement)> BuildCandidates(Control row, RowDropZone zone)
    {
        var candidates = new List<(Control, ReorderPlacement)>();
        var node = row.DataContext as IReorderNode;
        if (zone == RowDropZone.Into && node is { IsContainer: true })
        {
            candidates.Add((row, ReorderPlacement.Into));
        }
        else if (node is { IsDragSource: false })
        {
            if (FirstChildRow(row) is { } firstChild)
                candidates.Add((firstChild, ReorderPlacement.Before));
            else candidates.Add((row, ReorderPlacement.Into));
        }
        else if (zone == RowDropZone.Before)
        {
            candidates.Add((row, ReorderPlacement.Before));
            foreach (var ancestor in AncestorRows(row))
            {
                if (ancestor.DataContext is IReorderNode { IsContainer: true })
                    candidates.Add((ancestor, ReorderPlacement.Into));
                candidates.Add((ancestor, ReorderPlacement.Before));
            }
        }
        else
        {
            if (node is { IsContainer: true } && row is TreeViewItem
                && FirstChildRow(row) is { } firstChild)
                candidates.Add((firstChild, ReorderPlacement.Before));
            else if (node is { IsContainer: true } && row is TreeViewItem)
                candidates.Add((row, ReorderPlacement.Into));
            candidates.Add((row, ReorderPlacement.After));
            foreach (var ancestor in AncestorRows(row))
            {
                if (ancestor.DataContext is IReorderNode { IsContainer: true })
                    candidates.Add((ancestor, ReorderPlacement.Into));
                candidates.Add((ancestor, ReorderPlacement.After));
            }
        }
        return candidates;
    }
    /// <summary>
    /// Non-containers, zero-length rows and containers refusing an Into drop are split at half the
    /// row when half-row placement is on, otherwise by drag direction (Increasing gives After).
    /// Other containers use the 0.25 and 0.75 fractions.
    /// </summary>
    RowDropZone ResolveRowDropZone(
        IReorderNode node, double localPosition, double rowLength,
        Control row, Point point)
    {
        if (!node.IsContainer || rowLength <= 0 || !CanDropInto(node))
        {
            if (TreeReorder.GetUseHalfRowPlacement(_control))
                return localPosition < rowLength * HalfRowPlacementBoundary
                    ? RowDropZone.Before : RowDropZone.After;
            return ResolveDragDirection(row, point) == DragDirection.Increasing
                ? RowDropZone.After : RowDropZone.Before;
        }
        var fraction = localPosition / rowLength;
        if (fraction < ContainerDirectDropStart) return RowDropZone.Before;
        return fraction <= ContainerDirectDropEnd ? RowDropZone.Into : RowDropZone.After;
    }
    /// <summary>
    /// False when no drag is set up, so no Into zone is offered then.
    /// </summary>
    bool CanDropInto(IReorderNode node)
        => _handler is not null && _ids is not null && IsValidDrop(node.Id, ReorderPlacement.Into);
    /// <summary>
    /// Each (target, placement) pair asks the handler at most once per drag. Callers must have
    /// checked _handler and _ids.
    /// </summary>
    bool IsValidDrop(Guid targetId, ReorderPlacement placement)
    {
        var key = (targetId, placement);
        return _dropValidity.TryGetValue(key, out var valid)
            ? valid
            : _dropValidity[key] = _handler!.CanReorder(_ids!, targetId, placement);
    }
    /// <summary>
    /// The first item row with a node among the descendants in visual order, which in a tree is the
    /// first realized child.
    /// </summary>
    Control? FirstChildRow(Control folderContainer)
        => folderContainer.GetVisualDescendants()
            .OfType<Control>()
            .Where(v => v is TreeViewItem or ListBoxItem)
            .FirstOrDefault(c => c.DataContext is IReorderNode);
    /// <summary>
    /// An Into drop is drawn one level deeper than the container's content.
    /// </summary>
    double Indent((Control, ReorderPlacement) candidate) => IsHorizontal
        ? 0
        : candidate.Item2 is ReorderPlacement.Into
            ? ContentLeft(candidate.Item1) + LevelIndent()
            : ContentLeft(candidate.Item1);
    /// <summary>
    /// Measured from the first nested row whose content lies right of its parent's content. The
    /// result, or the 19 px fallback, is cached until the next drag.
    /// </summary>
    double LevelIndent()
    {
        if (_levelIndent is { } cachedLevelIndent) return cachedLevelIndent;
        foreach (var row in OrderedContainers())
        {
            if (ParentRow(row) is { DataContext: IReorderNode } parent)
            {
                var indent = ContentLeft(row) - ContentLeft(parent);
                if (indent > 0)
                {
                    _levelIndent = indent;
                    return indent;
                }
            }
        }
        _levelIndent = FallbackLevelIndent;
        return FallbackLevelIndent;
    }
    /// <summary>
    /// Nearest first, stopping at the control itself; ancestors that are not drag sources are
    /// skipped and so never become candidates.
    /// </summary>
    IReadOnlyList<Control> AncestorRows(Control container)
    {
        var ancestors = new List<Control>();
        for (var current = container.GetVisualParent();
            current is not null && !ReferenceEquals(current, _control);
            current = current.GetVisualParent())
        {
            if (current is TreeViewItem or ListBoxItem
                && current as Control is { } control
                && control.DataContext is IReorderNode node
                && node.IsDragSource)
            {
                ancestors.Add(control);
            }
        }
        return ancestors;
    }
    /// <summary>
    /// Uses the header or content presenter's X, then the first TextBlock's, then the container's
    /// origin, then 0.
    /// </summary>
    double ContentLeft(Control container)
    {
        var presenter = container.GetVisualDescendants()
            .OfType<ContentPresenter>()
            .FirstOrDefault(p => p.Name is ("PART_HeaderPresenter" or "PART_ContentPresenter"));
        if (presenter?.TranslatePoint(new Point(0, 0), _control) is { } presenterPoint)
            return presenterPoint.X;
        var label = container.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
        if (label?.TranslatePoint(new Point(0, 0), _control) is { } labelPoint)
            return labelPoint.X;
        return container.TranslatePoint(new Point(0, 0), _control)?.X ?? 0;
    }
    /// <summary>
    /// Realized item rows in reading order: by Y when vertical, by X when horizontal, and by Y then
    /// X when wrapping so rows read line by line. Rows that cannot be translated sort at 0. The
    /// visual tree is walked again on each call.
    /// </summary>
    IReadOnlyList<Control> OrderedContainers()
        => _control.GetVisualDescendants().OfType<Control>()
            .Where(c => c is TreeViewItem or ListBoxItem)
            .Where(c => c.DataContext is IReorderNode)
            .OrderBy(c => c.TranslatePoint(new Point(0, 0), _control) is { X: var x, Y: var y }
                ? IsWrapping ? y : IsHorizontal ? x : y
                : 0)
            .ThenBy(c => !IsWrapping ? 0
                : c.TranslatePoint(new Point(0, 0), _control) is { X: var x, Y: var _ } ? x : 0)
            .ToList();
    /// <summary>
    /// The offset of the first nested TreeViewItem below the container's top gives the header
    /// height. Only that first nested item is checked; with none, or one not below the top, the
    /// full height is used.
    /// </summary>
    static double HeaderHeight(Control container)
    {
        foreach (var item in container.GetVisualDescendants().OfType<TreeViewItem>())
        {
            if (item.TranslatePoint(new Point(0, 0), container) is { } o && o.Y > 0) return o.Y;
            return container.Bounds.Height;
        }
        return container.Bounds.Height;
    }
}
