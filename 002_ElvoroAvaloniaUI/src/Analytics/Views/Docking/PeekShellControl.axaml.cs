using System;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Analytics.ViewModels.Docking;
using Elvoro.AvaloniaUI.Interactivity;

namespace Elvoro.AvaloniaUI.Analytics.Views.Docking;

/// <summary>
/// The docked peek panel shell: a header with back/forward navigation, the title and the fullscreen,
/// undock, open-in-library and close buttons, above the body content. Dragging the header re-docks the
/// panel to the other side or tears it off into its own window.
/// </summary>
public partial class PeekShellControl : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<PeekShellControl, string?>(nameof(Title));
    public static readonly StyledProperty<string?> BackTooltipProperty = AvaloniaProperty.Register<PeekShellControl, string?>(nameof(BackTooltip), "Back");
    public static readonly StyledProperty<string?> ForwardTooltipProperty = AvaloniaProperty.Register<PeekShellControl, string?>(nameof(ForwardTooltip), "Forward");
    public static readonly StyledProperty<ICommand?> BackCommandProperty = AvaloniaProperty.Register<PeekShellControl, ICommand?>(nameof(BackCommand));
    public static readonly StyledProperty<ICommand?> ForwardCommandProperty = AvaloniaProperty.Register<PeekShellControl, ICommand?>(nameof(ForwardCommand));
    public static readonly StyledProperty<bool> ShowFullscreenProperty = AvaloniaProperty.Register<PeekShellControl, bool>(nameof(ShowFullscreen));
    public static readonly StyledProperty<object?> BodyContentProperty = AvaloniaProperty.Register<PeekShellControl, object?>(nameof(BodyContent));

    /// <summary>
    /// The panel this content fills. Tear-off and re-dock move <i>this</i> panel
    /// &#x2014; not whichever panel is active.
    /// </summary>
    public static readonly StyledProperty<DockedEditorPanel> PanelProperty = AvaloniaProperty.Register<PeekShellControl, DockedEditorPanel>(nameof(Panel), DockedEditorPanel.TagPeek);

    /// <summary>
    /// The dock slot this panel belongs to, so a drag-redock side can be applied where the panel lives.
    /// Null when the panel is in no slot, which leaves the side unchanged.
    /// </summary>
    public static readonly StyledProperty<DockedEditorSlot?> SlotProperty = AvaloniaProperty.Register<PeekShellControl, DockedEditorSlot?>(nameof(Slot));

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? BackTooltip
    {
        get => GetValue(BackTooltipProperty);
        set => SetValue(BackTooltipProperty, value);
    }

    public string? ForwardTooltip
    {
        get => GetValue(ForwardTooltipProperty);
        set => SetValue(ForwardTooltipProperty, value);
    }

    public ICommand? BackCommand
    {
        get => GetValue(BackCommandProperty);
        set => SetValue(BackCommandProperty, value);
    }

    public ICommand? ForwardCommand
    {
        get => GetValue(ForwardCommandProperty);
        set => SetValue(ForwardCommandProperty, value);
    }

    public bool ShowFullscreen
    {
        get => GetValue(ShowFullscreenProperty);
        set => SetValue(ShowFullscreenProperty, value);
    }

    public object? BodyContent
    {
        get => GetValue(BodyContentProperty);
        set => SetValue(BodyContentProperty, value);
    }

    public DockedEditorPanel Panel
    {
        get => GetValue(PanelProperty);
        set => SetValue(PanelProperty, value);
    }

    public DockedEditorSlot? Slot
    {
        get => GetValue(SlotProperty);
        set => SetValue(SlotProperty, value);
    }

    public event EventHandler? CloseRequested;

    public event EventHandler? OpenInLibraryRequested;

    /// <summary>Promote the panel content to the fullscreen note surface.</summary>
    public event EventHandler? FullscreenRequested;

    /// <summary>
    /// Wants to float this panel as its own window. A header drag carries the screen point for the
    /// window and the press that began the drag; the undock button carries neither.
    /// </summary>
    public event EventHandler<PanelUndockRequestedEventArgs>? TearOffRequested;

    public PeekShellControl()
    {
        InitializeComponent();

        OpenInLibraryButton.Click += (_, _) => OpenInLibraryRequested?.Invoke(this, EventArgs.Empty);

        CloseButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        // The button raises the event with empty args, so handlers must accept a missing screen
        // point and press.
        UndockButton.Click += (_, _) => TearOffRequested?.Invoke(this, new PanelUndockRequestedEventArgs());
        FullscreenButton.Click += (_, _) => FullscreenRequested?.Invoke(this, EventArgs.Empty);

        // The header drags the panel: move sideways to re-dock right/left, pull it far away to tear off.
        HeaderBar.PointerPressed += OnHeaderPointerPressed;
        HeaderBar.PointerMoved += OnHeaderPointerMoved;
        // The release handler runs even when no drag began; it then finds no pending side and only
        // resets.
        HeaderBar.PointerReleased += (_, _) => OnHeaderPointerReleased();
    }

    /// <summary>How far from the press point the header must travel before the drag counts as a re-dock drag.</summary>
    private const double RedockArmThreshold = 8;

    /// <summary>How far from the press point the header must travel before the drag counts as a tear-off.</summary>
    private const double TearOffThreshold = 64;

    /// <summary>The grab point sits this far inside the floated window, back towards its top-left corner.</summary>
    private const int TearOffCursorOffsetX = -120;
    private const int TearOffCursorOffsetY = -14;

    /// <summary>Where the current header drag started, null when no drag is in flight.</summary>
    private Point? _dragStart;

    /// <summary>The press that began the drag, kept for the capture handoff when the drag tears off.</summary>
    private PointerPressedEventArgs? _dragPress;

    /// <summary>The side the drag is currently pointing at, applied to the slot on release.</summary>
    private DockSide? _pendingRedockSide;

    private void OnHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag; right or middle presses leave any state as it
        // was.
        if (!e.GetCurrentPoint(HeaderBar).Properties.IsLeftButtonPressed)
            return;

        // The header buttons keep their own clicks; everything else is drag surface.
        if (e.Source is Visual visual && visual.FindAncestorOfType<Button>(true) != null)
            return;

        // Positions are taken relative to this control so press and move deltas share one frame.
        _dragStart = e.GetPosition(this);
        // The press args are held only until release or tear-off, for the capture handoff.
        _dragPress = e;
        // A new press never inherits a side from an earlier drag.
        _pendingRedockSide = null;
    }

    private void OnHeaderPointerMoved(object? sender, PointerEventArgs e)
    {
        // Moves with no recorded press, such as hovering or a press that began on a header button,
        // do nothing.
        if (_dragStart is not Point start)
            return;

        var delta = e.GetPosition(this) - start;
        // Travel is the larger axis distance, not the diagonal: a drag of (5, 7) travels 7, so it
        // arms re-dock at 8 and tears off at 64 on either axis alone.
        var travel = Math.Max(Math.Abs(delta.X), Math.Abs(delta.Y));

        // Tear-off is checked before the arm zone, so one large move past 64 skips re-dock
        // entirely and no edge hint is shown first.
        if (travel >= TearOffThreshold)
        {
            FireTearOff(e);
            return;
        }

        if (travel < RedockArmThreshold)
        {
            // Inside the arm zone a re-dock is not offered; pull back and the edge goes away.
            if (_pendingRedockSide != null)
            {
                // Only clear and hide when a side was pending, so small jitter near the press
                // point doesn't repeatedly call the host.
                _pendingRedockSide = null;
                HintHost()?.HideDockEdgeHint();
            }

            return;
        }

        var side = CandidateSide(delta.X);
        _pendingRedockSide = side;
        // The hint is refreshed on every move past the arm zone, so reversing direction swaps the
        // shown edge.
        HintHost()?.ShowDockEdgeHint(side == DockSide.Left);
    }

    private void OnHeaderPointerReleased()
    {
        // The slot moves only when the pointed side differs from the panel's current one, so
        // releasing short of the arm zone or back on the same side leaves the slot untouched.
        if (_pendingRedockSide is DockSide side && Slot is { } slot && side != slot.SideOf(Panel))
            slot.MoveTo(Panel, side);

        // Release always clears state and the hint, whether or not a move happened.
        Reset();
    }

    /// <summary>
    /// The side the drag is pointing at, read from its horizontal direction. No horizontal movement keeps
    /// the panel's current side; a panel that is not in any slot reads as docked left.
    /// </summary>
    private DockSide CandidateSide(double deltaX)
    {
        var current = Slot?.SideOf(Panel) ?? DockSide.Left;

        // With no slot the current side is Left, so any rightward drag points Right and anything
        // else stays Left. Exactly zero horizontal movement (a purely vertical drag) always keeps
        // the current side.
        return current == DockSide.Left ? deltaX > 0 ? DockSide.Right : DockSide.Left : deltaX < 0 ? DockSide.Left : DockSide.Right;
    }

    private void FireTearOff(PointerEventArgs e)
    {
        // Taken before Reset clears it, because the handoff needs the original press.
        var press = _dragPress;
        var cursor = HeaderBar.PointToScreen(e.GetPosition(HeaderBar));
        // A cursor at screen (900, 300) puts the new window's corner at (780, 286), leaving the
        // grab point 120 px in and 14 px down inside it.
        var screen = new PixelPoint(cursor.X + TearOffCursorOffsetX, cursor.Y + TearOffCursorOffsetY);

        // Reset before raising, so re-entrant pointer events during the window creation read a clean state.
        Reset();
        TearOffRequested?.Invoke(this, new PanelUndockRequestedEventArgs
        {
            ScreenPosition = screen,
            DragPointer = press,
        });
    }

    private void Reset()
    {
        _dragStart = null;
        _dragPress = null;
        _pendingRedockSide = null;
        HintHost()?.HideDockEdgeHint();
    }

    /// <summary>
    /// The hint host is the top-level window only when it implements the interface; otherwise hints
    /// are silently skipped.
    /// </summary>
    private IDockEdgeHintHost? HintHost() => TopLevel.GetTopLevel(this) as IDockEdgeHintHost;
}
