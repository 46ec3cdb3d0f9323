using Avalonia.Input;

namespace Elvoro.AvaloniaUI.Shared.Input;

/// <summary>Keyboard-modifier vocabulary that changes by native platform convention.</summary>
public static class PlatformModifiers
{
    /// <summary>The primary editing modifier: Command on macOS and Control elsewhere.</summary>
    public static readonly KeyModifiers Primary = OperatingSystem.IsMacOS()
        ? KeyModifiers.Meta
        : KeyModifiers.Control;

    /// <summary>The display label for the primary modifier.</summary>
    public static readonly string PrimaryDisplayName = OperatingSystem.IsMacOS() ? "Cmd" : "Ctrl";

    /// <summary>Modifier for extending a selection by whole words: Option on macOS and Control elsewhere.</summary>
    public static readonly KeyModifiers WholeWordAction = OperatingSystem.IsMacOS()
        ? KeyModifiers.Alt
        : KeyModifiers.Control;

    /// <summary>True when the sequence contains the primary modifier, allowing other modifiers.</summary>
    public static bool IsPrimary(KeyModifiers modifiers) => (modifiers & Primary) == Primary;

    /// <summary>True for the primary modifier alone, with no other modifier.</summary>
    public static bool IsPrimaryOnly(KeyModifiers modifiers) => modifiers == Primary;
}
