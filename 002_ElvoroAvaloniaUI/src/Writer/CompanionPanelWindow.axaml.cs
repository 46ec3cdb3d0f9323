using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Shared.Controls;
using Elvoro.AvaloniaUI.Shared.Picker;

namespace Elvoro.AvaloniaUI.Writer;

/// <summary>Requests that the companion panel switch the shared picker to a different entity.</summary>
public sealed class EntitySwitchRequestedEventArgs : EventArgs
{
    public EntitySwitchRequestedEventArgs(IPickerEntity entity) => Entity = entity;

    public IPickerEntity Entity { get; }
}

/// <summary>
/// A small top-level window that lets a companion board live next to the writer instead of in it.
/// Starts narrower than the docked size and resizes freely; closing it docks the board back into the surface.
/// </summary>
public partial class CompanionPanelWindow : Window
{
    private readonly Interactivity.WindowRedock _redock;
    private Action? _dockBack;
    private bool _minimalChrome;

    public CompanionPanelWindow()
    {
        InitializeComponent();
        _redock = new Interactivity.WindowRedock(this, DockBoardBackIntoHost);
        _redock.ShowButton(PartDockButton);
        // Every position change marks a move-drag tick, so moving the window counts as drag
        // activity.
        PositionChanged += (_, _) => FloatingWindowMoveDrag.MarkTick();
    }

    /// <summary>Hosts <paramref name="board"/> and wires re-dock: closing the window (the redock button,
    /// or simply closing it) calls <paramref name="dockBack"/>, which puts the board back in the in-window slot.</summary>
    internal void Initialize(string title, Control board, Action dockBack, bool minimalChrome = false)
    {
        _minimalChrome = minimalChrome;
        ShowPanel(title, board, headerExtra: null, titleExtra: null, dockBack);
    }

    /// <summary>
    /// Places <paramref name="board"/> in this window together with optional header and title content.
    /// </summary>
    internal void ShowPanel(string title, Control board, object? headerExtra, object? titleExtra, Action dockBack)
    {
        PartTitle.Text = title ?? throw new ArgumentNullException(nameof(title));
        Title = title;
        // Clearing first detaches any previous board, so a board that is already the content is
        // detached and then re-attached, and a new board replaces the old one.
        PartBoardHost.Content = null;
        PartBoardHost.Content = board ?? throw new ArgumentNullException(nameof(board));
        PartHeaderExtra.Content = headerExtra;
        // The header slot still receives its content in minimal chrome and is only hidden, so
        // switching modes needs no content change.
        PartHeaderExtra.IsVisible = !_minimalChrome;
        PartTitleExtra.Content = titleExtra;
        // The callback is stored last, so a null argument throws only after the title and board
        // have already been replaced.
        _dockBack = dockBack ?? throw new ArgumentNullException(nameof(dockBack));
    }

    /// <summary>Updates the floating window's heading.</summary>
    internal void UpdatePanelTitle(string title)
    {
        PartTitle.Text = title ?? throw new ArgumentNullException(nameof(title));
        Title = title;
    }

    private void DockBoardBackIntoHost()
    {
        // Detach first so the board can be re-attached elsewhere.
        PartBoardHost.Content = null;
        // Clearing _dockBack before invoking makes the callback run at most once, even when the
        // button and the close both reach this method.
        var dockBack = _dockBack;
        _dockBack = null;
        dockBack?.Invoke();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closing always goes through the redock path, so closing the window by any means hands
        // the board back exactly as the dock button does.
        _redock.DockBack();
        _redock.Dispose();
        base.OnClosed(e);
    }
}
