/*
 * Exposes three Avalonia styled properties so a host can bind a scroll-state object and switch two
 * identity flags; each CLR property only wraps GetValue and SetValue on its registered field.
 */
using Avalonia;
using Avalonia.Controls;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.TagReading;

public partial class TagPreviewContentView : UserControl
{
    /// <summary>
    /// No default is given, so this stays null until something sets or binds it.
    /// </summary>
    public static readonly StyledProperty<ReadSurfaceScrollState?> ScrollStateProperty =
        AvaloniaProperty.Register<TagPreviewContentView, ReadSurfaceScrollState?>(nameof(ScrollState));

    public ReadSurfaceScrollState? ScrollState
    {
        get => GetValue(ScrollStateProperty);
        set => SetValue(ScrollStateProperty, value);
    }

    /// <summary>
    /// Defaults to true, so a host must set it to false to turn it off.
    /// </summary>
    public static readonly StyledProperty<bool> ShowIdentityNameProperty =
        AvaloniaProperty.Register<TagPreviewContentView, bool>(nameof(ShowIdentityName), defaultValue: true);

    public bool ShowIdentityName
    {
        get => GetValue(ShowIdentityNameProperty);
        set => SetValue(ShowIdentityNameProperty, value);
    }

    /// <summary>
    /// Also true by default, and independent of ShowIdentityName.
    /// </summary>
    public static readonly StyledProperty<bool> ShowIdentityBannerProperty =
        AvaloniaProperty.Register<TagPreviewContentView, bool>(nameof(ShowIdentityBanner), defaultValue: true);

    public bool ShowIdentityBanner
    {
        get => GetValue(ShowIdentityBannerProperty);
        set => SetValue(ShowIdentityBannerProperty, value);
    }
}
