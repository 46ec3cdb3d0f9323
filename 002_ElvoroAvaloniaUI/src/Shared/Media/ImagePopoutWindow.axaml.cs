using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Elvoro.AvaloniaUI.Diagnostics;
using Elvoro.AvaloniaUI.Library.Converters;

namespace Elvoro.AvaloniaUI.Shared.Media;

/// <summary>
/// Full-screen image viewer: an undecorated window sized to the screen's working
/// area (independent of aspect), showing the image at maxWidthFraction × native size (never
/// upscaled), over a near-opaque dark backdrop. Top-level, not an overlay inside a viewport —
/// "fullscreen" means the screen. Created directly, not resolved from the container.
/// </summary>
public sealed partial class ImagePopoutWindow : Window
{
    internal static readonly ILogger<ImagePopoutWindow> Log = AppLogging.CreateLoggerSafe<ImagePopoutWindow>();

    /// <summary>Horizontal or vertical cap fraction. The backdrop is window-sized
    /// while the image is fraction-capped, so an image taller than the cap would otherwise
    /// overflow the canvas unclipped.</summary>
    private const double MaxScreenFraction = 0.85;
    /// <summary>
    /// Always holds at least one image once Show runs, because ApplyCurrentImage indexes it without
    /// a bounds check.
    /// </summary>
    private IReadOnlyList<Image> _gallery = Array.Empty<Image>();
    private int _index;
    private double _maxWidth;
    private double _maxHeight;
    private double _renderScale = 1.0;

    public ImagePopoutWindow()
    {
        InitializeComponent();
        PartBackdrop.PointerPressed += OnBackdropPointerPressed;
        PartCloseButton.Click += OnCloseClick;
        // Window-level, handledEventsToo: window content has focus, so window-level input is
        // reliable and not subject to child-handled routing.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>Opens the popout over the window owning <paramref name="requester"/> —
    /// screen-sized, with gallery navigation when there are several images.</summary>
    public static void Show(Image requester, IReadOnlyList<Image> gallery)
    {
        if (TopLevel.GetTopLevel(requester) is not Window owner)
        {
            Log.LogInformation("Popout not opened: top level is {TopLevel}, not a Window",
                TopLevel.GetTopLevel(requester)?.GetType().Name ?? "null");
            return;
        }
        Screen? screen = owner.Screens?.ScreenFromWindow(owner) ?? owner.Screens?.Primary;
        if (screen is null)
        {
            Log.LogInformation("Popout not opened: no screen resolvable from {Owner}", owner.GetType().Name);
            return;
        }
        var popout = new ImagePopoutWindow();
        PixelRect work = screen.WorkingArea;
        popout.Position = work.Position;
        // WorkingArea is in device pixels while Width and Height are in DIPs, so dividing by
        // Scaling gives the DIP size; on a 2560×1400 area at scale 2.0 the window is 1280×700.
        popout.Width = work.Width / screen.Scaling;
        popout.Height = work.Height / screen.Scaling;
        // The caps are 85% of the DIP window, so 1280×700 gives a 1088×595 box.
        popout._maxWidth = popout.Width * MaxScreenFraction;
        popout._maxHeight = popout.Height * MaxScreenFraction;
        popout._renderScale = screen.Scaling;
        popout._gallery = gallery;
        // Matching is by reference, not by equality; a requester missing from the gallery gives
        // -1, which Math.Max turns into the first image.
        int start = new List<Image>(gallery).FindIndex(candidate => ReferenceEquals(candidate, requester));
        popout._index = Math.Max(0, start);
        // Sizing runs before Show so the first frame already has the capped size.
        popout.ApplyCurrentImage();
        popout.Show(owner);
        Log.LogInformation("Popout opened: image {Width}x{Height}, gallery of {Count}",
            popout.PartImage.Width, popout.PartImage.Height, gallery.Count);
    }

    /// <summary>
    /// Leaves the previous image and hint in place when the current Image has no Source.
    /// </summary>
    private void ApplyCurrentImage()
    {
        Image source = _gallery[_index];
        IImage? baseBitmap = source.Source;
        if (baseBitmap is null)
        {
            return;
        }
        // Resolve the asset through the display-ready chokepoint at the popout's long-side
        // cap × screen scale (size-to-purpose); without an asset, or when the chokepoint
        // yields nothing, the requester's bitmap shows as is.
        var asset = ImagePopout.GetSourceAsset(source);
        IImage? displayImage = asset is not null
            ? AssetImageSource.ForDisplay(asset, Math.Max(_maxWidth, _maxHeight), _renderScale) ?? baseBitmap
            : baseBitmap;
        PartImage.Source = displayImage;
        // Fit the raster inside the size caps, downscaling only: element layout maps DIPs to
        // device pixels inside a high-DPI window, so bitmap-size caps alone would still upscale
        // small assets past the cap.
        Avalonia.Size rasterSize = displayImage.Size;
        // Capped at 1.0 so small images are never enlarged; a 2000×1000 raster in a 1088×595 box
        // gets ratio 0.544, giving 1088×544.
        double ratio = Math.Min(1.0, Math.Min(_maxWidth / rasterSize.Width, _maxHeight / rasterSize.Height));
        PartImage.Width = rasterSize.Width * ratio;
        PartImage.Height = rasterSize.Height * ratio;
        // A single image shows no "1 / 1" hint.
        PartPositionHint.IsVisible = _gallery.Count > 1;
        if (_gallery.Count > 1)
        {
            PartPositionHint.Text = $"{_index + 1} / {_gallery.Count}";
        }
    }

    private void OnBackdropPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        Close();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs args)
    {
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs args)
    {
        switch (args.Key)
        {
            case Key.Escape:
                args.Handled = true;
                Close();
                break;
            case Key.Left:
                // Handled is false when there is nothing to step through, so the key can still
                // reach other handlers.
                args.Handled = Navigate(-1);
                break;
            case Key.Right:
                args.Handled = Navigate(1);
                break;
        }
    }

    private bool Navigate(int delta)
    {
        if (_gallery.Count <= 1)
        {
            return false;
        }
        // Clamped rather than wrapped, so arrows stop at the first and last image and never loop
        // around.
        int next = Math.Clamp(_index + delta, 0, _gallery.Count - 1);
        if (next != _index)
        {
            _index = next;
            ApplyCurrentImage();
        }
        // Returns true at an edge too, so the key counts as consumed even when the image stays the
        // same.
        return true;
    }
}
