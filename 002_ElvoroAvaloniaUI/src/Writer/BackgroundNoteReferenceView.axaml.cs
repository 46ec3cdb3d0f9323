/*
 * Shows a background note reference whose image gallery the user opens, closes and resizes from a
 * drag bar. Pressing the bar records a start point. Moves past a small threshold turn into a
 * resize that opens a closed gallery and collapses it when dragged below the minimum. A release
 * with no drag toggles the gallery instead. The requested height lives in _galleryHeight, and
 * ApplyGalleryHeight clamps it against the control's current height, also on every size change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.AvaloniaUI.Shared.Media;

namespace Elvoro.AvaloniaUI.Writer;

public partial class BackgroundNoteReferenceView : UserControl
{
    public const double GalleryDrawerBarHeight = 18;
    private const double GalleryTileHeight = 84;
    private const double GalleryVerticalPadding = 20;
    private const double MinimumGalleryHeight = 104;
    private const double MinimumProseHeight = 120;
    private const double MaximumGalleryHeight = 600;
    private const double CollapseUndershoot = 4;
    private const double ResizeGestureThreshold = 3;
    /// <summary>
    /// Requested gallery height, which can be outside the allowed range; it is clamped only when
    /// applied.
    /// </summary>
    private double _galleryHeight = MinimumGalleryHeight;
    private bool _isPressingBar;
    private bool _isResizingImages;
    private double _resizeStartY;
    private double _resizeStartHeight;

    public BackgroundNoteReferenceView()
    {
        InitializeComponent();
        SizeChanged += (_, _) => ApplyGalleryHeight();
    }

    internal bool IsGalleryOpen => PartImagesGallery.IsVisible;

    private void ApplyGalleryHeight()
    {
        if (!PartImagesGallery.IsVisible)
        {
            PartImagesGallery.Height = double.NaN;
            return;
        }

        // Keeps at least MinimumProseHeight for the prose. With Bounds.Height 400 the cap is
        // min(600, 280) = 280. With 150 the cap falls back to 104, so the gallery keeps its
        // minimum even if the prose gets less.
        var availableHeight = Math.Max(0, Bounds.Height - MinimumProseHeight);
        var maximumHeight = Math.Max(
            MinimumGalleryHeight,
            Math.Min(MaximumGalleryHeight, availableHeight));
        var height = Math.Clamp(_galleryHeight, MinimumGalleryHeight, maximumHeight);
        PartImagesGallery.Height = height;
        // Horizontal scrolling is only allowed at (or within 1 of) the minimum height.
        PartImagesGallery.HorizontalScrollBarVisibility = height <= MinimumGalleryHeight + 1
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
    }

    internal void SetGalleryOpen(bool open)
    {
        if (open)
        {
            // Opening always starts again from the minimum height, discarding any earlier drag
            // size.
            _galleryHeight = MinimumGalleryHeight;
        }

        PartImagesGallery.IsVisible = open;
        ApplyGalleryHeight();
    }

    private void OnImagesResizePressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _isPressingBar = true;
        _isResizingImages = false;
        _resizeStartY = e.GetPosition(this).Y;
        // A closed gallery starts at 0; once a drag begins on a closed gallery, this becomes
        // MinimumGalleryHeight.
        _resizeStartHeight = PartImagesGallery.IsVisible ? PartImagesGallery.Bounds.Height : 0;
        e.Pointer.Capture(sender as Control);
        e.Handled = true;
    }

    private void OnImagesResizeMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPressingBar) return;
        // Positive when the pointer moves up, so dragging upward grows the gallery.
        var delta = _resizeStartY - e.GetPosition(this).Y;
        if (!_isResizingImages)
        {
            // Moves under 3 pixels are ignored, so a click still counts as a toggle on release.
            if (Math.Abs(delta) < ResizeGestureThreshold) return;
            _isResizingImages = true;
            if (!PartImagesGallery.IsVisible)
            {
                PartImagesGallery.IsVisible = true;
                _resizeStartHeight = MinimumGalleryHeight;
            }
        }

        var desiredHeight = _resizeStartHeight + delta;
        // Collapse triggers only below 100 (104 minus 4); heights from 100 to 104 are clamped up
        // to the minimum.
        if (desiredHeight < MinimumGalleryHeight - CollapseUndershoot)
        {
            PartImagesGallery.IsVisible = false;
            _galleryHeight = MinimumGalleryHeight;
            ApplyGalleryHeight();
            e.Handled = true;
            return;
        }

        PartImagesGallery.IsVisible = true;
        _galleryHeight = desiredHeight;
        ApplyGalleryHeight();
        e.Handled = true;
    }

    private void OnImagesResizeReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isPressingBar) return;
        var dragged = _isResizingImages;
        _isPressingBar = false;
        _isResizingImages = false;
        e.Pointer.Capture(null);
        e.Handled = true;
        // A press and release without a resize acts as a click and toggles the gallery.
        if (!dragged)
        {
            SetGalleryOpen(!PartImagesGallery.IsVisible);
        }
    }

    internal void Show(BackgroundNoteReferencePresentation? presentation)
    {
        DataContext = presentation;
        // Null presentations and presentations without images both close the gallery.
        if (presentation?.HasImages != true)
        {
            SetGalleryOpen(false);
        }

        PartContent.IsVisible = presentation != null;
        PartEmptyState.IsVisible = presentation == null;
    }
}
