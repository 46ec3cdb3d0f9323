/*
 * Connects the editor bar's panel and split switches to an attached EditorPanelSlots object.
 * Clicks become Swap, Show, Close or SetLayout calls on the slots, and each slots Changed event
 * redraws the switches' checked states. The styled properties are pushed onto the named parts in
 * OnPropertyChanged. Until Attach is called, and after Detach, the slot switches do nothing. The
 * Render switch and IsRendered mirror each other, and a guard flag stops them from feeding back
 * into one another.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using System;

namespace Elvoro.AvaloniaUI.Writer.Panels;

/// <summary>
/// The slim editor bar: three switches over the editor's slots, the caller's
/// view-specific pinned controls, the render switch, and the fullscreen exit.
/// </summary>
public partial class EditorPanelControlsBar : UserControl
{
    /// <summary>
    /// The value is split on spaces and each piece becomes one style class on every bar button, so
    /// "tool  toolbar-glyph" gives two classes because empty pieces are dropped.
    /// </summary>
    public static readonly StyledProperty<string> ButtonClassesProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, string>(
            nameof(ButtonClasses),
            "tool toolbar-glyph");

    /// <summary>
    /// Extra view-specific content hosted in the view group, ahead of the Render switch.
    /// </summary>
    public static readonly StyledProperty<object?> ViewExtraContentProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, object?>(nameof(ViewExtraContent));

    /// <summary>
    /// Whether the Render switch is offered.
    /// </summary>
    public static readonly StyledProperty<bool> ShowRenderProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, bool>(nameof(ShowRender));

    /// <summary>The Render switch's state; the caller toggles the view mode it backs.</summary>
    public static readonly StyledProperty<bool> IsRenderedProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, bool>(
            nameof(IsRendered),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>Whether the panel control group is laid out.</summary>
    public static readonly StyledProperty<bool> ShowPanelControlsProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, bool>(nameof(ShowPanelControls), true);

    /// <summary>Whether the fullscreen exit is offered.</summary>
    public static readonly StyledProperty<bool> ShowFullscreenProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, bool>(nameof(ShowFullscreen));

    /// <summary>Render's tooltip.</summary>
    public static readonly StyledProperty<string?> RenderToolTipProperty =
        AvaloniaProperty.Register<EditorPanelControlsBar, string?>(
            nameof(RenderToolTip),
            "Render: preview this as a read-only article");

    /// <summary>Raised when the fullscreen exit is clicked; the caller unwinds the mode.</summary>
    public event EventHandler? FullscreenRequested;

    /// <summary>Style classes applied to every bar button (tool, toolbar-glyph).</summary>
    public string? ButtonClasses
    {
        get => GetValue(ButtonClassesProperty);
        set => SetValue(ButtonClassesProperty, value);
    }

    /// <summary>Extra pinned controls hosted in the view group - view-specific, caller-owned.</summary>
    public object? ViewExtraContent
    {
        get => GetValue(ViewExtraContentProperty);
        set => SetValue(ViewExtraContentProperty, value);
    }

    /// <summary>Whether the Render switch is offered.</summary>
    public bool ShowRender
    {
        get => GetValue(ShowRenderProperty);
        set => SetValue(ShowRenderProperty, value);
    }

    /// <summary>The Render switch's checked state - the caller toggles the edit/read-only model.</summary>
    public bool IsRendered
    {
        get => GetValue(IsRenderedProperty);
        set => SetValue(IsRenderedProperty, value);
    }

    /// <summary>Whether the panel control group is laid out.</summary>
    public bool ShowPanelControls
    {
        get => GetValue(ShowPanelControlsProperty);
        set => SetValue(ShowPanelControlsProperty, value);
    }

    /// <summary>Whether the fullscreen exit is offered.</summary>
    public bool ShowFullscreen
    {
        get => GetValue(ShowFullscreenProperty);
        set => SetValue(ShowFullscreenProperty, value);
    }

    /// <summary>Render's tooltip.</summary>
    public string? RenderToolTip
    {
        get => GetValue(RenderToolTipProperty);
        set => SetValue(RenderToolTipProperty, value);
    }

    /// <summary>
    /// Null means detached; Render, TogglePanel and ToggleSplit all return early while it is null.
    /// </summary>
    private EditorPanelSlots? _slots;
    private EditorSubjectKind _subject;
    /// <summary>
    /// Set only while SyncRenderToggle writes the toggle, so the toggle's change handler can tell
    /// its own write from a user click.
    /// </summary>
    private bool _syncingRender;
    /// <summary>
    /// Set in Attach when the subject has at most one panel kind: the right button is hidden and
    /// the left button stands for whichever side holds the panel.
    /// </summary>
    private bool _isSingleKindHost;
    /// <summary>
    /// Set in Attach from the catalog; when true the left panel button is hidden and the split
    /// tooltip describes the panel beside the body.
    /// </summary>
    private bool _isSplitDrivenHost;

    /// <summary>
    /// Internal read-only views of the parts' state, used by tests to check visibility, checked
    /// state and automation names.
    /// </summary>
    internal bool IsRightPanelToggleVisible => PartRightPanelButton.IsVisible;

    internal bool IsLeftPanelToggleVisible => PartLeftPanelButton.IsVisible;

    internal bool IsPanelGroupVisible => PartPanelGroup.IsVisible;

    internal bool? IsSplitToggleChecked => PartSplitLayoutToggle.IsChecked;

    internal bool? IsLeftPanelToggleChecked => PartLeftPanelButton.IsChecked;

    internal string? LeftPanelToggleAutomationName => AutomationProperties.GetName(PartLeftPanelButton);

    internal EditorPanelSide ResolveLeftButtonSideForTests() => ResolveLeftButtonSide();

    internal void ToggleSplitForTests() => ToggleSplit();

    internal void TogglePanelForTests(EditorPanelSide side) => TogglePanel(side);

    public EditorPanelControlsBar()
    {
        InitializeComponent();

        // The side is resolved at click time, because for single-kind hosts it depends on the
        // current layout and split side.
        PartLeftPanelButton.Click += (_, _) => TogglePanel(ResolveLeftButtonSide());
        PartRightPanelButton.Click += (_, _) => TogglePanel(EditorPanelSide.Right);
        PartSplitLayoutToggle.Click += (_, _) => ToggleSplit();

        PartRenderToggle.PropertyChanged += OnRenderTogglePropertyChanged;
        PartFullscreenButton.Click += (_, _) => FullscreenRequested?.Invoke(this, EventArgs.Empty);

        // Default property values raise no change notification, so the initial class list has to
        // be applied here by hand.
        ApplyButtonClasses();
    }

    /// <summary>Binds the switches to their slots; call again to re-attach to another subject/pair.</summary>
    public void Attach(EditorPanelSlots slots, EditorSubjectKind subject)
    {
        System.ArgumentNullException.ThrowIfNull(slots);
        // Unsubscribe from the previous slots first, so that re-attaching never leaves two
        // handlers that both call Render.
        if (_slots != null)
        {
            _slots.Changed -= OnSlotsChanged;
        }

        _slots = slots;
        _subject = subject;
        // A count of zero also counts as single-kind.
        _isSingleKindHost = EditorPanelCatalog.KindsFor(subject).Count <= 1;
        _isSplitDrivenHost = EditorPanelCatalog.SplitDrivesPanel(subject);
        // Chrome is set before the first Render, so the visibility and tooltips match the new
        // subject when the checks are drawn.
        ApplyHostChrome();
        slots.Changed += OnSlotsChanged;
        // Drawing at once shows the current slot state without waiting for the next Changed event.
        Render();
    }

    /// <summary>Detaches from the slot pair; the switches go inert.</summary>
    public void Detach()
    {
        if (_slots != null)
        {
            _slots.Changed -= OnSlotsChanged;
        }
        // The checked states are left as they were; only later slot changes stop reaching the bar.
        _slots = null;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == ButtonClassesProperty)
        {
            ApplyButtonClasses();
        }
        else if (change.Property == ViewExtraContentProperty)
        {
            // The object is hosted as-is; the caller keeps ownership of it.
            PartViewExtraHost.Content = change.NewValue;
        }
        else if (change.Property == ShowRenderProperty)
        {
            PartRenderToggle.IsVisible = ShowRender;
        }
        else if (change.Property == ShowPanelControlsProperty)
        {
            PartPanelGroup.IsVisible = ShowPanelControls;
        }
        else if (change.Property == ShowFullscreenProperty)
        {
            PartFullscreenButton.IsVisible = ShowFullscreen;
        }
        else if (change.Property == RenderToolTipProperty)
        {
            ToolTip.SetTip(PartRenderToggle, RenderToolTip);
        }
        else if (change.Property == IsRenderedProperty)
        {
            // IsRendered changed from outside, for example through its two-way binding, so the
            // toggle is updated without writing IsRendered back.
            SyncRenderToggle();
        }
    }

    private void ApplyButtonClasses()
    {
        // Only direct children of the panel group are restyled; nested controls keep their
        // classes.
        foreach (var button in PartPanelGroup.Children)
        {
            ApplyButtonClasses(button);
        }
        ApplyButtonClasses(PartRenderToggle);
        ApplyButtonClasses(PartFullscreenButton);
    }

    private void ApplyButtonClasses(Control button)
    {
        // Clearing first makes ButtonClasses replace the button's classes rather than add to them.
        button.Classes.Clear();
        foreach (var cssClass in ButtonClasses!.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            button.Classes.Add(cssClass);
        }
    }

    private void OnSlotsChanged(object? sender, EventArgs e) => Render();

    private void Render()
    {
        var slots = _slots;
        if (slots == null)
        {
            return;
        }

        // Rewriting the checks from the slots also undoes the automatic flip of a toggle click if
        // the slots did not change as expected.
        PartSplitLayoutToggle.IsChecked = slots.Layout == EditorPanelLayout.GridSplit;
        // On a single-kind host one button covers both sides. For example, with the panel live on
        // the right in a split, the left button still shows checked.
        PartLeftPanelButton.IsChecked = _isSingleKindHost
            ? IsSlotLive(slots, EditorPanelSide.Left) || IsSlotLive(slots, EditorPanelSide.Right)
            : IsSlotLive(slots, EditorPanelSide.Left);
        // The right button is hidden on single-kind hosts, so its state is left untouched.
        if (!_isSingleKindHost)
        {
            PartRightPanelButton.IsChecked = IsSlotLive(slots, EditorPanelSide.Right);
        }
    }

    private void ApplyHostChrome()
    {
        PartRightPanelButton.IsVisible = !_isSingleKindHost;
        PartLeftPanelButton.IsVisible = !_isSplitDrivenHost;

        // The wording drops "left" when the button is the only panel button.
        var leftTip = _isSingleKindHost ? "Toggle the panel" : "Toggle the left panel";
        var leftName = _isSingleKindHost ? "Toggle panel" : "Toggle left panel";
        ToolTip.SetTip(PartLeftPanelButton, leftTip);
        AutomationProperties.SetName(PartLeftPanelButton, leftName);

        var splitTip = _isSplitDrivenHost
            ? "Split view: the panel beside the body, sharing one resizable boundary; off is the body alone"
            : "Split view: the body and one panel share one resizable boundary";
        ToolTip.SetTip(PartSplitLayoutToggle, splitTip);
    }

    private EditorPanelSide ResolveLeftButtonSide()
    {
        // When a single-kind host is split, the button targets the side that holds the split
        // panel. With SplitPanelSide Right, a click toggles Right rather than an empty Left.
        if (_isSingleKindHost && _slots is { } slots)
        {
            return slots.Layout == EditorPanelLayout.GridSplit
                ? slots.SplitPanelSide
                : EditorPanelSide.Left;
        }
        return EditorPanelSide.Left;
    }

    /// <summary>
    /// A slot counts as live only when it is both offered and occupied; an occupied slot that is
    /// not offered shows as off.
    /// </summary>
    private static bool IsSlotLive(EditorPanelSlots slots, EditorPanelSide side) =>
        slots.IsSlotOffered(side) && slots.SlotOn(side).IsOccupied;

    /// <summary>Pushes <see cref="IsRendered"/> down to the toggle without echoing back through two-way binding.</summary>
    private void SyncRenderToggle()
    {
        _syncingRender = true;
        // The finally block clears the flag even if the write throws, so later user clicks are not
        // ignored.
        try
        {
            PartRenderToggle.IsChecked = IsRendered;
        }
        finally
        {
            _syncingRender = false;
        }
    }

    private void OnRenderTogglePropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The toggle raises PropertyChanged for every property, so only IsChecked changes from a
        // user are passed on.
        if (_syncingRender || e.Property != ToggleButton.IsCheckedProperty)
        {
            return;
        }

        // An indeterminate (null) state counts as not rendered.
        IsRendered = PartRenderToggle.IsChecked == true;
    }

    private void TogglePanel(EditorPanelSide side)
    {
        var slots = _slots;
        if (slots == null)
        {
            return;
        }

        // Example: split with the panel on Left and Right clicked. After the swap, if Right is
        // still empty, Right is filled with its default kind.
        if (slots.Layout == EditorPanelLayout.GridSplit && side != slots.SplitPanelSide)
        {
            // Clicking the opposite single-panel button while split means the
            // operator wants that panel instead: swap sides, then make sure the
            // buttoned slot actually holds something rather than being empty.
            slots.Swap();
            if (!slots.SlotOn(side).IsOccupied)
            {
                slots.Show(side, EditorPanelDefaults.ForSide(_subject, side));
            }
        }
        else if (slots.SlotOn(side).IsOccupied)
        {
            slots.Close(side);
        }
        else
        {
            slots.Show(side, EditorPanelDefaults.ForSide(_subject, side));
        }
    }

    private void ToggleSplit()
    {
        var slots = _slots;
        if (slots == null)
        {
            return;
        }

        // Any layout other than GridSplit, not only CentredProse, switches to GridSplit.
        slots.SetLayout(slots.Layout == EditorPanelLayout.GridSplit ? EditorPanelLayout.CentredProse : EditorPanelLayout.GridSplit);
        // Called straight away so the split toggle's checked state matches the layout the slots
        // now report.
        Render();
    }
}
