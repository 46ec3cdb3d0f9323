using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using System.Runtime.InteropServices;
using static Avalonia.Threading.Dispatcher;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas;

/// <summary>
/// Reads a single pixel from the desktop using GDI. Windows only.
/// Returned as an Avalonia <see cref="Color"/> in sRGB.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ColorSampler
{
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lp);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetPixel(IntPtr hdc, int x, int y);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>Samples the screen pixel directly under the cursor. Returns black
    /// if the pixel query fails.</summary>
    internal static Color SampleAtCursor()
    {
        // GetCursorPos gives physical screen coordinates, which GetPixel on the whole-screen DC
        // expects. The pointer event's position is not used.
        GetCursorPos(out POINT pt);
        // A null window handle returns the DC for the entire screen. It is released in the finally
        // on every path.
        IntPtr hdc = GetDC(IntPtr.Zero);
        try
        {
            int bgr = GetPixel(hdc, pt.X, pt.Y);
            // GetPixel signals failure with CLR_INVALID, which reads as -1 here.
            if (bgr == -1) return Colors.Black;   // query failed
            // A COLORREF is laid out 0x00BBGGRR, so red is the low byte. For example, 0x00336699
            // gives R=0x99, G=0x66, B=0x33.
            byte r = (byte)(bgr & 0xFF);
            byte g = (byte)((bgr >> 8) & 0xFF);
            byte b = (byte)((bgr >> 16) & 0xFF);
            return Color.FromRgb(r, g, b);
        }
        finally { ReleaseDC(IntPtr.Zero, hdc); }
    }
}
