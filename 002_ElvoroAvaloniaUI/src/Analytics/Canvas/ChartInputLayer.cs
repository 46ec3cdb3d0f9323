using System;

using Elvoro.AvaloniaUI.Canvas;
using Elvoro.AvaloniaUI.Interactivity;

using Avalonia;
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Analytics.Canvas
{
  /// <summary>
  /// Transparent pointer target for a chart. Forwards hover, click and drag gestures and
  /// optionally draws a vertical guide line.
  /// </summary>
  public sealed class ChartInputLayer : CanvasLayer
  {
    /// <summary>
    /// The guide is stored in world coordinates and converted to screen points only when drawing,
    /// so it stays aligned after panning or zooming.
    /// </summary>
    bool _hasVerticalGuide;
    double _guideWorldX;
    double _guideTopWorldY;
    double _guideBottomWorldY;

    readonly DragInteraction _drag = new DragInteraction();
    /// <summary>
    /// Slop from the most recent ArmClick; it sets the drag threshold used on every captured move.
    /// </summary>
    double _armedSlopWorldPx;
    bool _pendingPanPromotion;

    /// <summary>Pen for the vertical guide; no guide is drawn while it is null.</summary>
    public IPen? VerticalGuidePen { get; set; }

    public Action<double, double>? Hover { get; set; }
    public Action? Click { get; set; }
    public Action<double, double>? CapturedMove { get; set; }
    public Action? CapturedRelease { get; set; }
    public Action? DragStarted { get; set; }

    protected override void OnDraw(DrawingContext context)
    {
      // Fills the whole bounds with a transparent brush so the layer receives pointer input across
      // the chart even where nothing visible is drawn.
      context.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
      // A guide is drawn only when both a position was set and a pen exists.
      if (!_hasVerticalGuide || VerticalGuidePen is null) { return; }

      Point top = ToScreenPoint(_guideWorldX, _guideTopWorldY);
      Point bottom = ToScreenPoint(_guideWorldX, _guideBottomWorldY);
      context.DrawLine(VerticalGuidePen, top, bottom);
    }

    /// <summary>Shows a vertical guide at the given world X between the given world Y bounds.</summary>
    public void ShowVerticalGuide(double worldX, double topWorldY, double bottomWorldY)
    {
      _guideWorldX = worldX;
      _guideTopWorldY = topWorldY;
      _guideBottomWorldY = bottomWorldY;
      _hasVerticalGuide = true;
      RequestRepaint();
    }

    public void ClearVerticalGuide()
    {
      // Skips the repaint when no guide is showing, so repeated clears cost nothing.
      if (!_hasVerticalGuide) { return; }
      _hasVerticalGuide = false;
      RequestRepaint();
    }

    public override void HandleHover(double worldX, double worldY)
    {
      Hover?.Invoke(worldX, worldY);
    }

    /// <summary>
    /// Arms a candidate click. Movement beyond the drag threshold promotes it into a drag gesture;
    /// the threshold is derived from <paramref name="slopWorldPx" />.
    /// </summary>
    public void ArmClick(double worldX, double worldY, double slopWorldPx)
    {
      _armedSlopWorldPx = slopWorldPx;
      // Re-arming drops any pan promotion left over from an earlier gesture.
      _pendingPanPromotion = false;
      _drag.Arm(worldX, worldY, OnPromotedToDrag, null, null, null, (_, _) => Click?.Invoke());
    }

    void OnPromotedToDrag(double x, double y)
    {
      // With no move handler attached, a promoted drag is flagged for the host to take over as a
      // pan through ConsumePendingPanPromotion.
      if (CapturedMove is null) { _pendingPanPromotion = true; }
      DragStarted?.Invoke();
    }

    public override void HandleCapturedMove(double worldX, double worldY)
    {
      // The threshold shrinks as slop grows, e.g. slop 2 gives 2.0 and slop 8 gives 0.5; zero or
      // negative slop falls back to 1.0.
      double click = _armedSlopWorldPx > 0.0 ? 4.0 / _armedSlopWorldPx : 1.0;
      _drag.Move(worldX, worldY, click);
      CapturedMove?.Invoke(worldX, worldY);
    }

    public override void HandleCapturedRelease()
    {
      _drag.Release();
      CapturedRelease?.Invoke();
    }

    public override void HandleCaptureCanceled()
    {
      // Cancel clears the pan flag as well as the drag, but still raises CapturedRelease so
      // listeners end their gesture state.
      _pendingPanPromotion = false;
      _drag.Cancel();
      CapturedRelease?.Invoke();
    }

    /// <summary>
    /// Reports a pending pan promotion once and then clears it, so a second call returns false.
    /// </summary>
    public override bool ConsumePendingPanPromotion()
    {
      if (!_pendingPanPromotion) { return false; }
      _pendingPanPromotion = false;
      return true;
    }
  }
}
