using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Runtime.InteropServices;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas;

/// <summary>
/// The in-app dropper: a child window of the picker. The host window is rendered
/// ONCE to a snapshot bitmap when the eyedropper opens, and that snapshot is
/// drawn as this window's background and sampled.
/// </summary>
internal sealed class InAppDropperOverlay : EyedropperOverlay
{
    private const int BytesPerPixel = 4;

    private readonly RenderTargetBitmap _capture;

    // RenderTargetBitmap's backing format varies by platform (RGBA8888 vs BGRA8888), so
    // the pixel copy keeps its format rather than assuming BGRA.
    private readonly byte[] _pixels;
    private readonly PixelSize _pixelSize;
    private readonly bool _rgbaOrder;
    private readonly double _scaling;
    private readonly int _stride;

    private InAppDropperOverlay(Window target)
    {
        // The scaling is captured once. Snapshot pixels and pointer coordinates are mapped with
        // this value for the overlay's whole life.
        _scaling = target.RenderScaling;
        // Client size, not Window.Bounds (which includes the titlebar): RenderTargetBitmap.Render
        // draws (0,0) at the Visual's top-left, and the eyedropper samples client coords.
        Size client = target.ClientSize;
        // Ceiling keeps fractional client pixels, and Max(1, …) avoids a zero-size bitmap for a
        // collapsed window. For example, 1000.5 × 1.5 gives 1501 pixels.
        _pixelSize = new PixelSize(
            Math.Max(1, (int)Math.Ceiling(client.Width * _scaling)),
            Math.Max(1, (int)Math.Ceiling(client.Height * _scaling)));
        _capture = new RenderTargetBitmap(_pixelSize, new Vector(96 * _scaling, 96 * _scaling));
        _capture.Render(target);

        // The stride is tightly packed at 4 bytes per pixel. SampleUnderPointer's index math
        // depends on this matching the CopyPixels stride.
        _stride = _pixelSize.Width * 4;
        _pixels = new byte[_stride * _pixelSize.Height];
        // The array is pinned so its address stays fixed while CopyPixels writes through the raw
        // pointer. The handle is freed even if the copy throws.
        GCHandle pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
        try
        {
            _capture.CopyPixels(new PixelRect(_pixelSize), pin.AddrOfPinnedObject(), _pixels.Length, _stride);
        }
        finally
        {
            pin.Free();
        }

        // Any format other than Rgba8888 is read as BGRA order.
        _rgbaOrder = _capture.Format == PixelFormats.Rgba8888;

        // Dismiss if the user switches away (a child overlay otherwise lingers over
        // the picker). The close is deferred and re-checks visibility first.
        Deactivated += (_, _) =>
        {
            // Posting defers the close past the deactivation event. The IsVisible check skips it
            // if the overlay was already closed by a pick or Escape.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible)
                {
                    Close();
                }
            });
        };
    }

    /// <summary>Opens the overlay as a child window of <paramref name="target"/> and
    /// forwards a confirmed sample to <paramref name="onPicked"/>.</summary>
    internal static InAppDropperOverlay Open(Window target, Action<Color> onPicked)
    {
        var overlay = new InAppDropperOverlay(target);
        overlay.ColorPicked += onPicked;
        // Align the overlay's top-left with the host's client origin, so overlay coordinates equal
        // the snapshot's client coordinates.
        overlay.Position = target.PointToScreen(new Point(0, 0));
        overlay.Width = target.ClientSize.Width;
        overlay.Height = target.ClientSize.Height;
        overlay.Show(target);
        overlay.Activate();
        return overlay;
    }

    protected override void RenderBackdrop(DrawingContext context, Rect bounds)
    {
        context.DrawImage(_capture, new Rect(bounds.Size));
    }

    protected override Color SampleUnderPointer(PointerEventArgs e)
    {
        Point p = e.GetPosition(this);
        // Clamping keeps edge positions and rounding overshoot inside the bitmap. For example, at
        // scaling 1.5, x = 667.4 maps to column 1001.
        int x = Math.Clamp((int)(p.X * _scaling), 0, _pixelSize.Width - 1);
        int y = Math.Clamp((int)(p.Y * _scaling), 0, _pixelSize.Height - 1);
        // For example, with a width of 800 the stride is 3200, so pixel (10, 2) starts at byte
        // 6440.
        int i = (y * _stride) + (x * BytesPerPixel);
        return _rgbaOrder
            ? Color.FromRgb(_pixels[i], _pixels[i + 1], _pixels[i + 2])
            : Color.FromRgb(_pixels[i + 2], _pixels[i + 1], _pixels[i]);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Release the native snapshot once the window can no longer render or sample it.
        _capture.Dispose();
        base.OnClosed(e);
    }
}
