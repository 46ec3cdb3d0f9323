/*
 * Draws and drives the on-screen controls for adjusting an existing annotation's span, reading the
 * current AnnotationSpanAdjustment through a callback on every render and pointer event. Render
 * dims the document outside the span, repaints the span wash, then draws a grip at each boundary
 * and a ✓/✕ button pair near the end boundary. Every position comes from VisualPositionOfBoundary,
 * which maps a document offset to a layer-local point kept inside the view. A press on a grip
 * starts a captured drag that reports offsets through the drag callback, and the buttons invoke
 * commit or revert. HotspotAt is shared by hit testing, hover and press handling, so all three
 * agree.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Rendering;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using Elvoro.AvaloniaUI.Text.Rendering;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.Text;
using AvaloniaColor = Avalonia.Media.Color;
using AvaloniaColors = Avalonia.Media.Colors;

namespace Elvoro.AvaloniaUI.Text.Editor;

// Transient span editing chrome for an existing annotation.
//
// While AnnotationSpanAdjustment.IsActive it dims everything outside the span (one combined scrim
// path), redraws the span's own highlight wash on top, and hit-tests BOTH end grips plus the
// in-image ✓/✕ buttons. Zero chrome when inactive.
internal sealed class AnnotationSpanAdjustLayer : Control, ICustomHitTest
{
    /// <summary>
    /// Grip radius is line height times one of these fractions, clamped to [GripMinRadius,
    /// GripMaxRadius]; e.g. a 30px line gives 10.2 normal, 12 hovered and 13 active (13.8 clamped
    /// down).
    /// </summary>
    private const double GripRadiusLineHeightFraction = 0.34;
    private const double GripHoverRadiusLineHeightFraction = 0.4;
    private const double GripActiveRadiusLineHeightFraction = 0.46;
    private const double GripMinRadius = 10d;
    private const double GripMaxRadius = 13d;
    private const double GripStrokeWidth = 1.25;
    private const double GripActiveRingWidth = 1.5;
    private const double GripActiveRingGap = 2.5;
    /// <summary>
    /// Hit radii exceed the drawn radii (16 against at most 13 for grips, 12 against at most 10.5
    /// for buttons), so a press slightly off a circle still lands.
    /// </summary>
    private const double GripHitRadius = 16d;
    private const double ButtonRadius = 9d;
    private const double ButtonHoverRadiusBump = 1.5;
    private const double ButtonHitRadius = 12d;
    private const double ButtonGap = 4d;
    /// <summary>
    /// Vertical distance from the anchor line's top to the button row's centre.
    /// </summary>
    private const double ButtonRowClearance = 20d;
    private const double ButtonGlyphFontSize = 11d;
    /// <summary>
    /// Minimum distance kept between any grip or button centre and the layer's edges.
    /// </summary>
    private const double ChromeEdgeInset = 16d;
    private const double ButtonStrokeWidth = 1d;
    private const double PrimaryButtonRingWidth = 1.25;
    private const double PrimaryButtonRingGap = 2d;

    private readonly TextView _textView;
    /// <summary>
    /// Document, state and annotation colour are read through providers on each use, so each render
    /// and pointer event sees the owner's current values.
    /// </summary>
    private readonly Func<AvaloniaEdit.Document.TextDocument> _document;
    private readonly Func<AnnotationSpanAdjustment> _state;
    private readonly Func<AvaloniaColor> _annotationColor;
    /// <summary>
    /// Receives the dragged boundary, the document offset under the pointer and whether Alt was
    /// held.
    /// </summary>
    private readonly Action<SpanBoundaryKind, int, bool> _dragBoundaryTo;
    /// <summary>
    /// Invoked by a press on the ✓ button; _revert is invoked by a press on the ✕ button.
    /// </summary>
    private readonly Action _commit;
    private readonly Action _revert;

    // Chrome tints — theme tokens read ONCE in the constructor through ThemeResources,
    // never inside Render or a pointer handler. The rim outlines around the grips and the
    // ✓/✕ buttons use SurfaceBackgroundColor; the active-grip ring uses AccentPrimaryColor.
    private static readonly AvaloniaColor FallbackSurfaceColor = AvaloniaColor.FromRgb(128, 128, 128);
    private static readonly AvaloniaColor FallbackAccentColor = AvaloniaColor.FromRgb(192, 107, 62);
    private readonly AvaloniaColor _chromeRimColor;
    private readonly AvaloniaColor _activeRingColor;

    private static readonly AvaloniaColor FallbackButtonFillColor = AvaloniaColor.FromRgb(58, 53, 46);
    private static readonly AvaloniaColor FallbackButtonHoverFillColor = AvaloniaColor.FromRgb(70, 64, 56);
    private static readonly AvaloniaColor FallbackButtonGlyphColor = AvaloniaColor.FromRgb(201, 188, 166);
    private static readonly AvaloniaColor FallbackPrimaryButtonRingColor = AvaloniaColor.FromRgb(224, 149, 72);
    private readonly AvaloniaColor _buttonFillColor;
    private readonly AvaloniaColor _buttonHoverFillColor;
    private readonly AvaloniaColor _buttonGlyphColor;
    private readonly AvaloniaColor _primaryButtonRingColor;

    // Black, NOT a theme scrim token; the dim strength comes from TextRenderMetrics.AdjustSpanDim.
    private readonly AvaloniaColor _scrimColor;
    // Both boundaries are circles, with the highlighted ring marking the active grip.

    private SpanBoundaryKind? _draggingGrip;

    // The hovered grip or button is drawn slightly larger.
    private Hotspot _hoveredHotspot;

    /// <summary>
    /// Resolves every theme tint before storing the callbacks; nothing here reads the adjustment
    /// state, so the layer can exist before any adjustment begins.
    /// </summary>
    public AnnotationSpanAdjustLayer(
        TextView textView,
        Func<AvaloniaEdit.Document.TextDocument> documentProvider,
        Func<AnnotationSpanAdjustment> state,
        Func<AvaloniaColor> annotationColor,
        Action<SpanBoundaryKind, int, bool> dragBoundaryTo,
        Action commit,
        Action revert)
    {
        _chromeRimColor = ThemeResources.ResolveColor(
            "SurfaceBackgroundColor", FallbackSurfaceColor);
        _activeRingColor = ThemeResources.ResolveColor(
            "AccentPrimaryColor", FallbackAccentColor);

        // The ✓/✕ fills + glyphs are constructor-read tokens too.
        _buttonFillColor = ThemeResources.ResolveColor(
            "ControlFillColor", FallbackButtonFillColor);
        _buttonHoverFillColor = ThemeResources.ResolveColor(
            "ControlHoverColor", FallbackButtonHoverFillColor);
        _buttonGlyphColor = ThemeResources.ResolveColor(
            "TextFillPrimaryColor", FallbackButtonGlyphColor);
        _primaryButtonRingColor = ThemeResources.ResolveColor(
            "AccentDefaultColor", FallbackPrimaryButtonRingColor);

        _scrimColor = AvaloniaColors.Black;

        _textView = textView;
        _document = documentProvider;
        _state = state;
        _annotationColor = annotationColor;
        _dragBoundaryTo = dragBoundaryTo;
        _commit = commit;
        _revert = revert;

        // Not focusable, so keyboard focus stays with the editor.
        Focusable = false;
        IsHitTestVisible = true;    // the annotation span adjuster is mouse/trackpad-only; its shield stops underlying pointer events.

        // Boundary points are text-view positions shifted by the scroll offset, so any relayout or
        // scroll moves the chrome and needs a redraw.
        _textView.VisualLinesChanged += (_, _) => InvalidateVisual();
        _textView.ScrollOffsetChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// The layer does not watch the state object, so whoever calls Enter, SetSpan,
    /// ToggleActiveBoundary or Exit must call this to repaint.
    /// </summary>
    public void NotifyStateChanged() => InvalidateVisual();

    /// <summary>
    /// Document offset → layer-local point at the line's vertical middle, with the view's
    /// VerticalOffset subtracted. Null when no visual line is realized for the offset.
    /// </summary>
    internal Point? BoundaryScreenPointForTests(int offset) =>
        VisualPositionOfBoundary(offset, VisualYPosition.LineMiddle);

    // The shield claims only the grip circles and the ✓/✕ chrome buttons — NEVER the whole frame.
    public bool HitTest(Point point) =>
      _state().IsActive && HotspotAt(point) is not Hotspot.None;

    // --- Render -------------------------------------------------------------

    public override void Render(DrawingContext context)
    {
        var state = _state();
        // Nothing is drawn while inactive or while the text view's visual lines are invalid, since
        // boundary positions would come from stale lines.
        if (!state.IsActive || !_textView.VisualLinesValid)
        {
            return;
        }

        // Built once and used twice: DrawDim cuts it out of the page scrim, then it is filled with
        // the wash. It is null when End <= Start, which leaves the whole page dimmed and no wash.
        var highlight = BuildHighlightGeometry(state);
        DrawDim(context, highlight);

        // The span redraws as the plain annotation-color wash.
        if (highlight is not null)
        {
            // Painted after DrawDim, over the hole the scrim left for the span.
            var wash = new ImmutableSolidColorBrush(
                TextRenderMetrics.HighlightWash(_annotationColor()));
            context.DrawGeometry(wash, pen: null, highlight);
        }

        // Boundary grips only.
        if (VisualPositionOfBoundary(state.Start, VisualYPosition.LineMiddle) is Point startGrip)
        {
            // Grips are drawn after the wash so they sit on top; a boundary whose line has no
            // realized visual line gets no grip.
            DrawGrip(context, startGrip,
                state.ActiveBoundary == SpanBoundaryKind.Start,
                _hoveredHotspot == Hotspot.StartGrip);
        }

        if (VisualPositionOfBoundary(state.End, VisualYPosition.LineMiddle) is Point endGrip)
        {
            DrawGrip(context, endGrip,
                state.ActiveBoundary == SpanBoundaryKind.End,
                _hoveredHotspot == Hotspot.EndGrip);
        }

        // Accept (primary, ringed) and cancel side by side in one row.
        var buttons = ButtonCenters(state);
        // No buttons when neither boundary has a realized visual line.
        if (buttons is (Point acceptButton, Point cancelButton))
        {
            DrawButton(
                context,
                acceptButton,
                "✓",
                true,
                _hoveredHotspot == Hotspot.Commit);

            DrawButton(
                context,
                cancelButton,
                "✕",
                false,
                _hoveredHotspot == Hotspot.Revert);
        }
    }


    // --- Pointer ------------------------------------------------------------

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Presses already handled elsewhere are left alone.
        if (e.Handled)
        {
            return;
        }

        var hotspot = HotspotAt(e.GetPosition(this));

        // Grip presses capture the pointer so moves keep arriving after it leaves the hit circle,
        // where HitTest would otherwise let them fall through; a press on no hotspot stays
        // unhandled.
        switch (hotspot)
        {
            case Hotspot.StartGrip:
                _draggingGrip = SpanBoundaryKind.Start;
                e.Pointer.Capture(this);
                e.Handled = true;
                break;
            case Hotspot.EndGrip:
                _draggingGrip = SpanBoundaryKind.End;
                e.Pointer.Capture(this);
                e.Handled = true;
                break;
            case Hotspot.Commit:
                // Handled is set before the callback runs, so the press counts as consumed
                // whatever the callback does to the state.
                e.Handled = true;
                _commit();
                break;
            case Hotspot.Revert:
                e.Handled = true;
                _revert();
                break;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);

        // While a grip is dragged, each move maps the pointer to a document offset and reports it;
        // hover is not updated during the drag.
        if (_draggingGrip is { } grip)
        {
            var offset = OffsetAt(e.GetPosition(this));
            // Points that resolve to no text position are skipped, leaving the boundary where it
            // was.
            if (offset is not int boundaryOffset)
            {
                return;
            }

            // Alt held during the move is passed as the toggle flag to the drag callback.
            var toggle = e.KeyModifiers.HasFlag(KeyModifiers.Alt) || e.KeyModifiers.HasFlag(KeyModifiers.Alt);
            _dragBoundaryTo(grip, boundaryOffset, toggle);
            e.Handled = true;
            return;
        }

        // Hover cue: re-derived from the hit test, invalidated only on a real hotspot crossing.
        SetHoveredHotspot(HotspotAt(e.GetPosition(this)));
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving the layer clears hover so no grip or button stays enlarged.
        SetHoveredHotspot(Hotspot.None);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Releases outside a drag pass through untouched.
        if (_draggingGrip is null)
        {
            return;
        }

        _draggingGrip = null;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        // Capture can be lost without a release, so the drag ends here too; a leftover flag would
        // resume dragging on the next move that reaches the layer.
        _draggingGrip = null;
    }

    // Invalidates only when the hovered hotspot actually changes.
    private void SetHoveredHotspot(Hotspot hotspot)
    {
        // Skips the repaint while the pointer stays over the same hotspot, or over none.
        if (_hoveredHotspot == hotspot)
        {
            return;
        }

        _hoveredHotspot = hotspot;
        InvalidateVisual();
    }

    // --- Hit testing --------------------------------------------------------

    private Hotspot HotspotAt(Point point)
    {
        var state = _state();
        // An inactive state claims nothing, so all pointer input passes through the layer.
        if (!state.IsActive)
        {
            return Hotspot.None;
        }

        // The end grip wins where the two grips overlap.
        if (VisualPositionOfBoundary(state.End, VisualYPosition.LineMiddle) is Point endGrip
            && Distance(point, endGrip) <= GripHitRadius)
        {
            return Hotspot.EndGrip;
        }

        if (VisualPositionOfBoundary(state.Start, VisualYPosition.LineMiddle) is Point startGrip
            && Distance(point, startGrip) <= GripHitRadius)
        {
            return Hotspot.StartGrip;
        }

        // Buttons are checked after both grips, so a grip overlapping a button takes the press.
        if (ButtonCenters(state) is (Point acceptButton, Point cancelButton))
        {
            if (Distance(point, acceptButton) <= ButtonHitRadius)
            {
                return Hotspot.Commit;
            }

            if (Distance(point, cancelButton) <= ButtonHitRadius)
            {
                return Hotspot.Revert;
            }
        }

        return Hotspot.None;
    }

    private Point? VisualPositionOfBoundary(int offset, VisualYPosition yPositionMode)
    {
        var document = _document();
        // Offsets outside [0, TextLength] are clamped so GetLineByOffset gets a valid position;
        // e.g. an End of 120 in a 100-character document maps to offset 100.
        var clampedOffset = Math.Clamp(offset, 0, document.TextLength);
        var line = document.GetLineByOffset(clampedOffset);

        // Lines scrolled out of view or not yet laid out have no visual line, so their boundaries
        // get no point.
        var visualLine = _textView.GetVisualLine(line.LineNumber);
        if (visualLine is null)
        {
            return null;
        }

        // GetVisualColumn takes an offset relative to the visual line's first document line.
        var relativeOffset = clampedOffset - visualLine.FirstDocumentLine.Offset;
        var visualColumn = visualLine.GetVisualColumn(relativeOffset);
        var point = visualLine.GetVisualPosition(visualColumn, yPositionMode);

        // GetVisualPosition returns the TextView-absolute point; the layer-local
        // conversion subtracts the vertical scroll offset.
        var localPoint = new Point(point.X, point.Y - _textView.VerticalOffset);

        // Every actionable glyph must remain visible and hit-testable.
        return ClampToVisibleChromeBounds(localPoint);
    }

    private Point ClampToVisibleChromeBounds(Point point)
    {
        var bounds = Bounds;
        // Before the layer is measured Bounds is empty, and the point is returned unclamped.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return point;
        }

        // E.g. in a 400×300 layer a point at (-5, 310) becomes (16, 284).
        const double inset = ChromeEdgeInset;
        return new Point(
            ClampInset(point.X, bounds.Width, inset),
            ClampInset(point.Y, bounds.Height, inset));
    }

    private static double ClampInset(double value, double extent, double inset)
    {
        // When the extent can't fit both insets the centre is used: an extent of 30 with inset 16
        // gives 15, while an extent of 100 clamps to [16, 84].
        if (extent <= inset * 2)
        {
            return extent / 2;
        }

        return Math.Clamp(value, inset, extent - inset);
    }

    private int? OffsetAt(Point localPoint)
    {
        // Inverse of the conversion in VisualPositionOfBoundary: the scroll offset is added back
        // to get a text-view point.
        var textViewPoint = new Point(localPoint.X, localPoint.Y + _textView.VerticalOffset);

        // Null when the point resolves to no text position.
        if (_textView.GetPosition(textViewPoint) is not { } viewPosition)
        {
            return null;
        }

        var line = viewPosition.Location;
        var document = _document();
        // The position's line and column are converted to a document offset for the drag callback.
        return document.GetOffset(line);
    }

    private (Point Accept, Point Cancel)? ButtonCenters(AnnotationSpanAdjustment state)
    {
        // The button row anchors on the end boundary's line top, or on the start's when the end
        // has no realized visual line; it sits above that line, or below it near the top edge.
        var anchor = VisualPositionOfBoundary(state.End, VisualYPosition.LineTop)
            ?? VisualPositionOfBoundary(state.Start, VisualYPosition.LineTop);
        if (anchor is not { } anchorPoint)
        {
            return null;
        }

        var bounds = Bounds;
        // The row sits ButtonRowClearance above the anchor line's top, flipping below when that
        // would be negative; e.g. anchor Y 40 gives row 20, anchor Y 18 gives 38, then ClampInset
        // keeps it inside the height.
        var aboveY = anchorPoint.Y - ButtonRowClearance;
        var rowY = ClampInset(aboveY < 0 ? anchorPoint.Y + ButtonRowClearance : aboveY, bounds.Height, ChromeEdgeInset);

        // Left is clamped so the accept centre stays at least 16 from the left edge and the cancel
        // centre at least 16 from the right: in a 300-wide layer left ranges over [7, 253],
        // putting cancel at most at 253 + 27 + 4 = 284.
        const double minLeft = ChromeEdgeInset - ButtonRadius;
        var maxLeft = bounds.Width - ChromeEdgeInset - ButtonRadius * 3 - ButtonGap;
        // When the layer is unmeasured or too narrow for both buttons, the anchor X is used as is.
        var left = bounds.Width > 0 && maxLeft >= minLeft
            ? Math.Clamp(anchorPoint.X, minLeft, maxLeft)
            : anchorPoint.X;

        // Accept's centre is one radius in from left; cancel's is a diameter plus ButtonGap
        // further, so the unhovered circles are ButtonGap apart.
        var accept = new Point(left + ButtonRadius, rowY);
        var cancel = new Point(left + ButtonRadius * 3 + ButtonGap, rowY);
        return (accept, cancel);
    }

    private static double Distance(Point first, Point second)
    {
        var dx = first.X - second.X;
        var dy = first.Y - second.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // --- Drawing ------------------------------------------------------------

    private Geometry BuildHighlightGeometry(AnnotationSpanAdjustment state)
    {
        // SetSpan accepts any pair, so an empty or inverted span can occur; it yields no geometry.
        if (state.End <= state.Start)
        {
            return null;
        }

        return TextRenderMetrics.BuildBackgroundGeometry(_textView, state.Start, state.End - state.Start, true);
    }

    // Everything outside the span goes dim: the whole document's background minus the span.
    private void DrawDim(DrawingContext context, Geometry highlightGeometry)
    {
        // Covers the background of the whole document text; if it is null nothing is dimmed,
        // though Render still draws the span wash.
        var textLength = _document().TextLength;
        var pageGeometry = TextRenderMetrics.BuildBackgroundGeometry(_textView, 0, textLength, true);
        if (pageGeometry is null)
        {
            return;
        }

        // Excluding the span leaves a hole so the span text stays undimmed; with no span the whole
        // page is dimmed.
        Geometry dimGeometry = highlightGeometry is null
            ? pageGeometry
            : new CombinedGeometry(GeometryCombineMode.Exclude, pageGeometry, highlightGeometry);

        // The scrim strength comes from AdjustSpanDim applied to black.
        var scrim = new ImmutableSolidColorBrush(TextRenderMetrics.AdjustSpanDim(_scrimColor));
        context.DrawGeometry(scrim, pen: null, dimGeometry);
    }

    private void DrawGrip(DrawingContext context, Point center, bool isActiveBoundary, bool isHovered)
    {
        var lineHeight = _textView.DefaultLineHeight;
        // Active takes precedence over hover when choosing the fraction.
        var fraction = isActiveBoundary
            ? GripActiveRadiusLineHeightFraction
            : isHovered ? GripHoverRadiusLineHeightFraction : GripRadiusLineHeightFraction;
        var radius = Math.Clamp(lineHeight * fraction, GripMinRadius, GripMaxRadius);

        var fill = new ImmutableSolidColorBrush(_annotationColor());
        var rim = new Pen(new ImmutableSolidColorBrush(_chromeRimColor), GripStrokeWidth);
        context.DrawEllipse(fill, rim, center, radius, radius);

        // Only the active boundary's grip gets the accent ring, GripActiveRingGap outside its rim.
        if (!isActiveBoundary)
        {
            return;
        }

        var ringRadius = radius + GripActiveRingGap;
        var ring = new Pen(new ImmutableSolidColorBrush(_activeRingColor), GripActiveRingWidth);
        context.DrawEllipse(null, ring, center, ringRadius, ringRadius);
    }

    private void DrawButton(DrawingContext context, Point center, string glyph, bool isPrimary, bool isHovered)
    {
        // Hover grows the button from 9 to 10.5, while the hit radius stays 12.
        var radius = isHovered ? ButtonRadius + ButtonHoverRadiusBump : ButtonRadius;

        var fill = new ImmutableSolidColorBrush(isHovered ? _buttonHoverFillColor : _buttonFillColor);
        var rim = new Pen(new ImmutableSolidColorBrush(_chromeRimColor), ButtonStrokeWidth);
        context.DrawEllipse(fill, rim, center, radius, radius);

        if (isPrimary)
        {
            var ringRadius = radius + PrimaryButtonRingGap;
            var ring = new Pen(new ImmutableSolidColorBrush(_primaryButtonRingColor), PrimaryButtonRingWidth);
            context.DrawEllipse(null, ring, center, ringRadius, ringRadius);
        }

        var text = new FormattedText(
            glyph,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            ButtonGlyphFontSize,
            new ImmutableSolidColorBrush(_buttonGlyphColor));
        // The glyph's layout box is centred on the button by offsetting half its width and height.
        context.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }

    /// <summary>
    /// None means the point lies on no grip or button; as the first member it is also the initial
    /// hover value.
    /// </summary>
    private enum Hotspot
    {
        None,
        StartGrip,
        EndGrip,
        Commit,
        Revert,
    }
}
