using Avalonia;
using Avalonia.Controls;

namespace Elvoro.AvaloniaUI.Shell.Ribbon.Scope;

/// <summary>The Scope ribbon menu: which part of the story the view includes.</summary>
public partial class FolderScopePickerControl : UserControl
{
    /// <summary>Surfaces the unused-folder toggle.</summary>
    public static readonly StyledProperty<bool> EnableShowUnusedProperty =
        AvaloniaProperty.Register<FolderScopePickerControl, bool>(nameof(EnableShowUnused));

    /// <summary>Also lists folders that contain no scenes.</summary>
    public static readonly StyledProperty<bool> ShowUnusedProperty =
        AvaloniaProperty.Register<FolderScopePickerControl, bool>(nameof(ShowUnused));

    /// <summary>Creates the menu.</summary>
    public FolderScopePickerControl() => InitializeComponent();

    /// <summary>Whether the unused-folder toggle appears.</summary>
    public bool EnableShowUnused
    {
        // When this is false the toggle is hidden, and every folder item is shown and enabled
        // whatever its IsUsed or ShowUnused value.
        get => GetValue(EnableShowUnusedProperty);
        set => SetValue(EnableShowUnusedProperty, value);
    }

    /// <summary>Whether folders with no scenes are listed.</summary>
    public bool ShowUnused
    {
        // The toggle binds here two-way, so this also receives the user's clicks; it only changes
        // visibility while EnableShowUnused is true, and unused folders stay disabled even when
        // shown.
        get => GetValue(ShowUnusedProperty);
        set => SetValue(ShowUnusedProperty, value);
    }
}
