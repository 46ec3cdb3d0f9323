using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Library.ViewModels.Editing.Tag;

namespace Elvoro.AvaloniaUI.Library.Views.Editors.Tag;

/// <summary>
/// Shared identity header for the Tag editor — a live-updating colour + glyph + name card followed by
/// the type/key/colour controls. <see cref="ShowName"/> hides the inline name editor when the header
/// is embedded in a host that already shows the tag name.
/// </summary>
public partial class TagIdentityHeader : UserControl
{
    /// <summary>True shows the inline name editor; false hides it (host already shows the name).</summary>
    public static readonly StyledProperty<bool> ShowNameProperty =
        AvaloniaProperty.Register<TagIdentityHeader, bool>(nameof(ShowName), true);

    /// <summary>
    /// Width of the spacer column at the card's trailing edge.
    /// </summary>
    public static readonly StyledProperty<double> HeaderExtraWidthProperty =
        AvaloniaProperty.Register<TagIdentityHeader, double>(nameof(HeaderExtraWidth), 28);

    /// <summary>
    /// Bound by the inline name TextBox through ElementName, so changes apply immediately.
    /// </summary>
    public bool ShowName
    {
        get => GetValue(ShowNameProperty);
        set => SetValue(ShowNameProperty, value);
    }

    /// <summary>
    /// Sizes the empty trailing column so host chrome beside the card does not overlap the chips;
    /// 28 by default.
    /// </summary>
    public double HeaderExtraWidth
    {
        get => GetValue(HeaderExtraWidthProperty);
        set => SetValue(HeaderExtraWidthProperty, value);
    }

    public TagIdentityHeader()
    {
        InitializeComponent();
    }

    private void OnProfileEditRequested(object? sender, EventArgs e)
    {
        // Only acts when the DataContext is a TagEditorViewModel; any other context leaves the
        // request unhandled. The art control raises the event and the view model owns the picking.
        if (DataContext is TagEditorViewModel vm)
            vm.PickProfileImageCommand.Execute(null);
    }

    private void OnIconEditRequested(object? sender, EventArgs e)
    {
        if (DataContext is TagEditorViewModel vm)
            vm.PickIconImageCommand.Execute(null);
    }

    /// <summary>
    /// Commits the story-start value when its flyout closes — Esc, an outside click and the Enter key
    /// all come through here — so dismissing the popup keeps what was typed.
    /// </summary>
    private void OnStoryStartFlyoutClosed(object? sender, EventArgs e)
    {
        // The view model comes from the flyout's target rather than this control, since the flyout
        // content is hosted in its own popup. Apply is gated by CanExecute, so closing with an
        // unusable value does nothing.
        if (sender is FlyoutBase { Target: Control host }
            && host.DataContext is TagEditorViewModel vm
            && vm.ApplyStoryStartValueCommand.CanExecute(null))
            vm.ApplyStoryStartValueCommand.Execute(null);
    }
}
