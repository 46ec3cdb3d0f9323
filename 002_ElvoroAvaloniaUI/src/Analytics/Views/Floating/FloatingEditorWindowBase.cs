using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Analytics.Views;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Interactivity;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Core.CommandCore.Invalidation;

namespace Elvoro.AvaloniaUI.Analytics.Views.Floating;

// Shared shell for floating editor windows: click-away dismissal, live mutation wiring while open,
// and an optional dock-back button.
public abstract class FloatingEditorWindowBase : Window
{
    private IMutationEvents? _mutationEvents;
    private IDisposable? _mutationSubscription;

    // Re-project after a committed mutation. Return false to close the window. The subscription
    // starts in OnOpened.
    protected abstract bool OnMutation();

    // Set through InitializeServices before the window is shown.
    protected ISettingsService Settings { get; private set; } = null!;
    protected IThemeService ThemeService { get; private set; } = null!;
    protected AmbientRenderer ShellAmbientRenderer { get; private set; } = null!;

    internal void InitializeServices(ISettingsService settings, IMutationEvents mutationEvents,
        IThemeService themeService, AmbientRenderer shellAmbientRenderer)
    {
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _mutationEvents = mutationEvents ?? throw new ArgumentNullException(nameof(mutationEvents));
        ThemeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        ShellAmbientRenderer = shellAmbientRenderer ?? throw new ArgumentNullException(nameof(shellAmbientRenderer));
    }

    // Owns the dock-back button and its toggle. Null until EnableRedock is called.
    protected WindowRedock? Redock { get; private set; }

    protected FloatingEditorWindowBase()
    {
        // Attached once in the constructor, so click-away dismissal applies to every subclass
        // without extra wiring.
        FocusDismissal.AttachClickAway(this);
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Throws when InitializeServices was not called before showing, so a missing setup fails
        // loudly at open rather than silently never refreshing.
        _mutationSubscription = (_mutationEvents ?? throw new InvalidOperationException("Window services were not initialized."))
            .Subscribe(MutationInterest.Everything, _ => OnAfterMutation());
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing before OnFloatingWindowClosed ensures no mutation callback reaches a subclass
        // that is tearing down.
        _mutationSubscription?.Dispose();
        _mutationSubscription = null;
        OnFloatingWindowClosed(e);
        base.OnClosed(e);
    }

    private void OnAfterMutation()
    {
        // A false return means the edited data no longer exists or applies, so the window closes
        // itself.
        if (!OnMutation())
        {
            Close();
        }
    }

    protected virtual void OnFloatingWindowClosed(EventArgs e)
    {
    }

    // Shows the given dock-back button through a new redock helper.
    // Returns null when no dock callback is supplied.
    protected WindowRedock? EnableRedock(Button button, Action onDock, Func<bool>? canDock = null, string? unavailableToolTip = null)
    {
        ArgumentNullException.ThrowIfNull(button);
        // Without a dock callback the button is left untouched and Redock stays as it was.
        if (onDock == null)
        {
            return null;
        }
        Redock = new WindowRedock(this, onDock, canDock);
        Redock.ShowButton(button, unavailableToolTip);
        return Redock;
    }

    // Docks this window back through its redock helper, if any.
    public bool TryDockBack(DockSide? side = null)
    {
        // Returns false when EnableRedock never created a helper.
        return Redock?.TryDockBack(side) ?? false;
    }
}
