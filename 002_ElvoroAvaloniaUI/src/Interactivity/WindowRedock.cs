using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;

namespace Elvoro.AvaloniaUI.Interactivity;

#nullable enable
/// <summary>
/// Put a tear-off window's content back where it came from and close, the behavior every tear-off shares: a button in the window, edge-dock to another area's edge, hide while fullscreen, and grey out while the place it came from is busy. One home for it so each tear-off does not re-derive button handling, double close, edge docking and the availability rule.
/// </summary>
public sealed class WindowRedock : IDisposable
{
    private readonly Window _window;
    private readonly Func<bool>? _canDock;

    private Action? _dockBack;
    private Action<DockSide>? _moveToSide;
    private Button? _button;
    private bool _fullscreen;
    private bool _buttonRequested;
    private object? _availableToolTip;
    private string? _unavailableToolTip;
    private EdgeDockTracker? _edgeDock;
    private INotifyPropertyChanged? _availabilitySource;
    private PropertyChangedEventHandler? _availabilityHandler;

    public WindowRedock(Window window, Action dockBack, Func<bool>? canDock = null)
    {
        // The dock-back action is nulled after its first use; that null is the one-shot marker
        // shared by DockBack and TryDockBack.
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _dockBack = dockBack ?? throw new ArgumentNullException(nameof(dockBack));
        _canDock = canDock;
    }

    /// <summary>
    /// Whether docking back is allowed right now — and the exact predicate the availability tracking applies, exposed for handlers that need it without a button existing.
    /// </summary>
    public bool CanDockNow => _canDock?.Invoke() ?? true;

    /// <summary>
    /// Return the content to its origin. One-shot: later calls do nothing and return false.
    /// </summary>
    public bool DockBack()
    {
        // The action is taken into a local and the field cleared before it is invoked, so a
        // reentrant call from inside dockBack sees null and returns false.
        var dockBack = _dockBack;
        if (dockBack is null)
        {
            return false;
        }

        _dockBack = null;
        dockBack();
        return true;
    }

    /// <summary>
    /// Dock back (optionally after moving to a shell area) and close — refused while the availability rule says the dock target is busy, so the tear-off stays open.
    /// </summary>
    public bool TryDockBack(DockSide? side = null)
    {
        // This checks early, before the side move, so a second close path cannot move the content
        // after it has already docked.
        if (_dockBack == null)
        {
            return false;
        }

        if (!CanDockNow)
        {
            return false;
        }

        if (side is { } explicitSide)
        {
            // The move happens before DockBack so the content returns into the chosen area; an
            // unset mover ignores the side.
            _moveToSide?.Invoke(explicitSide);
        }

        DockBack();
        // Close runs after the content is handed back, so closing cannot dispose or detach content
        // that is still in use.
        _window.Close();
        return true;
    }

    /// <summary>
    /// Show the dock-back button in the caller's control, wiring its click and availability; hidden while fullscreen, and — when unavailable wording is given — showing that wording as its tooltip while blocked.
    /// </summary>
    public void ShowButton(Button button, string? unavailableToolTip = null)
    {
        ArgumentNullException.ThrowIfNull(button);
        _button = button;
        _buttonRequested = true;
        _unavailableToolTip = unavailableToolTip;
        // The tooltip that exists now is captured to restore once blocking ends. Calling this a
        // second time captures the blocked tooltip instead if it is showing.
        _availableToolTip = ToolTip.GetTip(button);
        button.IsVisible = !_fullscreen;
        // Each call adds another Click handler, and only TryDockBack's one-shot check keeps a
        // double subscription from doing any harm.
        button.Click += OnButtonClick;
        RefreshAvailability();
    }

    /// <summary>
    /// Edge docking: drag to the window's own monitor's edge to dock back into that shell area.
    /// </summary>
    public void EnableEdgeDocking(Action<DockSide> moveToSide)
    {
        _moveToSide = moveToSide ?? throw new ArgumentNullException(nameof(moveToSide));
        // Edge dock goes through TryDockBack, so it obeys the same busy rule and one-shot rule.
        // The tracker gets the predicate itself so it can apply it during a drag.
        _edgeDock = new EdgeDockTracker(_window, side => TryDockBack(side), _canDock);
        _edgeDock.Attach();
    }

    /// <summary>
    /// Re-evaluate availability whenever the named property of the source changes, replacing any source watched before.
    /// </summary>
    public void WatchAvailability(INotifyPropertyChanged source, string propertyName)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(propertyName);
        // Dispose only drops the watched source, so calling it here replaces the earlier
        // subscription and keeps everything else.
        Dispose();
        _availabilitySource = source;
        _availabilityHandler = (_, e) =>
        {
            if (e.PropertyName == propertyName)
            {
                RefreshAvailability();
            }
        };
        source.PropertyChanged += _availabilityHandler;
        RefreshAvailability();
    }

    /// <summary>
    /// Hide the dock-back button while the window is presented fullscreen, and show it again afterwards when one was requested.
    /// </summary>
    public void SetFullscreenPresentation(bool fullscreen)
    {
        _fullscreen = fullscreen;
        if (_button is { } button)
        {
            // Leaving fullscreen shows the button only if ShowButton was called, though _button is
            // only ever set by that call.
            button.IsVisible = !fullscreen && _buttonRequested;
        }

        RefreshAvailability();
    }

    /// <summary>
    /// Refresh availability — with the button enabled state. Without a predicate the button stays whatever the caller made it. For hosts whose rule changed outside this helper's wiring.
    /// </summary>
    public void RefreshAvailability()
    {
        // Without a predicate, IsEnabled is left as the caller set it, because CanDockNow would
        // always be true.
        if (_button is not { } button || _canDock == null)
        {
            return;
        }

        bool available = CanDockNow;
        button.IsEnabled = available;
        if (_unavailableToolTip != null)
        {
            // The cast to object? is needed so the conditional has a single type, since the
            // available tip can be any content.
            ToolTip.SetTip(button, available ? (object?)_availableToolTip : _unavailableToolTip);
        }
    }

    /// <summary>
    /// Release what this helper subscribed (availability source), for hosts recycling the window.
    /// </summary>
    public void Dispose()
    {
        if (_availabilitySource is { } source && _availabilityHandler is { } handler)
        {
            // Button clicks and edge docking are not released here; only the availability
            // subscription is.
            source.PropertyChanged -= handler;
        }

        _availabilitySource = null;
        _availabilityHandler = null;
    }

    private void OnButtonClick(object? sender, RoutedEventArgs e) => TryDockBack();
}
