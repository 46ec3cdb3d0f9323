using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Elvoro.AvaloniaUI.Interactivity;

/// <summary>
/// Reads the physical left-button state on Windows, for the places where Avalonia's own pointer state cannot answer whether the button is still held. `GetAsyncKeyState` reports the hardware state at the moment of the call rather than the state as of the last processed message.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsDragButtonState
{
    private const int VirtualKeyLeftButton = 0x01;

    /// <summary>
    /// The high bit (0x8000) means the button is down now; the low bit reports a press since the
    /// last call and is ignored.
    /// </summary>
    internal static bool IsLeftButtonDown => (GetAsyncKeyState(VirtualKeyLeftButton) & 0x8000) != 0;

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int virtualKeyCode);
}
