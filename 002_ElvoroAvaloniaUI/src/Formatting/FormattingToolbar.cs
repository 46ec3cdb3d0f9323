using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.Formatting;

/// <summary>
/// The formatting bar wired to a text editor. It toggles inline formats and sets paragraph styles on the targeted editor, and
/// highlights the buttons matching the current selection's format state (inline kinds, paragraph style, list kind and alignment),
/// re-evaluated when the targeted editor announces selection/format changes
/// (<see cref="Text.Editor.TextEditor.FormatStateChanged"/>). Screenplay style buttons are shown only while the screenplay-tools
/// setting is on.
/// </summary>
public partial class FormattingToolbar : UserControl
{
    private const string ActiveClass = "active";
    private const string StaleColorPickWarning = "The color wasn't applied. The text changed while the picker was open. Select the text and try again.";
    private const string ColorPickFailedWarning = "The color picker couldn't be opened. Try again.";

    private readonly InlineColorMemory _colorMemory;
    private const double StyleMenuBaseFontSize = 12d;

    // Theme-resource brushes for the pressed state, resolved once at activation (or on a theme change) rather than per call.
    private IBrush? _activeFill;
    private IBrush? _activeText;

    /// <summary>Creates the toolbar wired to the shared inline-color recent memory (the production path; inline color).</summary>
    public FormattingToolbar() : this(InlineColorMemory.Instance)
    {
    }

    /// <summary>Test seam: creates the toolbar with an explicit recent memory for isolation.</summary>
    internal FormattingToolbar(InlineColorMemory colorMemory)
    {
        // A null memory is rejected here, because later handlers call _colorMemory without
        // checking for null.
        _colorMemory = colorMemory ?? throw new ArgumentNullException(nameof(colorMemory));

        InitializeComponent(true);

        ApplyStyleMenuTypography();
        RefreshListGlyph();
        SetPrimaryModifierTooltips();
        DetachedFromVisualTree += (_, _) => DetachTarget();
        AttachedToVisualTree += (_, _) => AttachTarget();

        // Re-render the pressed state when a button's active class changes (the button is pressed exactly while it carries this class, so
        // no separate pressed property is needed); its backing brush is applied by ApplyActiveFill.
        foreach (var button in FormatButtons())
        {
            // The handler captures its own button and re-reads the class on every class change, so
            // the presenter brushes follow SetActive and also any class edits made elsewhere, such
            // as from XAML styles.
            button.Classes.CollectionChanged += (_, _) => ApplyActiveFill(button, button.Classes.Contains(ActiveClass));
        }

        AttachedToVisualTree += OnToolbarAttached;
        // Detaching removes every handler added through _subs in OnToolbarAttached, so each later
        // attach adds exactly one of each again.
        DetachedFromVisualTree += (_, _) => _subs.UnsubscribeAll();
    }

    private void OnToolbarAttached(object? _, VisualTreeAttachmentEventArgs __)
    {
        RefreshScreenplayVisibility();
        // The settings service is captured when the toolbar attaches; if Target changes while the
        // toolbar stays attached, OnPropertyChanged moves the settings subscription to the new
        // editor's service.
        var settings = Target?.SettingsService;
        if (settings is not null)
        {
            _subs.Add(
                () => settings!.Changed += OnSettingsChanged,
                () => settings!.Changed -= OnSettingsChanged);
        }

        // Brushes are resolved after attachment because FindResource needs the control's place in
        // the tree to reach the theme dictionaries; resolving in the constructor could return
        // null.
        RefreshActiveBrushes();
        _subs.Add(
            () => ThemeEvents.AppThemeChanged += RefreshActiveBrushes,
            () => ThemeEvents.AppThemeChanged -= RefreshActiveBrushes);

        // Called once right away so the preview and recent rows show the current memory before any
        // Changed event fires.
        OnColorMemoryChanged();
        _subs.Add(
            () => _colorMemory.Changed += OnColorMemoryChanged,
            () => _colorMemory.Changed -= OnColorMemoryChanged);
    }

    private VisualCore.Text.FormatKind _lastListKind = VisualCore.Text.FormatKind.Bullet;

    private void OnColorMemoryChanged()
    {
        RefreshColorPreview();
        RebuildRecentRows();
    }

    private readonly Shared.SubscriptionBag _subs = new();

    private void RefreshScreenplayVisibility()
    {
        if (ScreenplayGroup is null)
        {
            return;
        }

        // The group stays hidden when there is no editor or settings service.
        ScreenplayGroup.IsVisible = Target?.SettingsService?.Current.ScreenplayToolsEnabled ?? false;
    }

    private void OnSettingsChanged(AppDomain.Settings.UserSettings _)
    {
        RefreshScreenplayVisibility();
    }

    /// <summary>The editor whose selection formatting acts on (wired by the host to the adjacent <see cref="Text.Editor.TextEditor"/>).</summary>
    public static readonly StyledProperty<Text.Editor.TextEditor?> TargetProperty =
        AvaloniaProperty.Register<FormattingToolbar, Text.Editor.TextEditor?>(nameof(Target));

    /// <summary>Gets or sets the editor whose selection formatting acts on; null disables every action.</summary>
    public Text.Editor.TextEditor? Target
    {
        get => GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <inheritdoc />
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property != TargetProperty)
        {
            return;
        }

        if (change.OldValue is Text.Editor.TextEditor previous)
        {
            // The old editor is unsubscribed here, so a replaced editor no longer drives this
            // toolbar's highlights even while the toolbar stays attached.
            previous.FormatStateChanged -= OnTargetFormatStateChanged;
            if (previous.SettingsService is { } oldSettings)
            {
                oldSettings.Changed -= OnSettingsChanged;
            }
        }

        if (change.NewValue is Text.Editor.TextEditor next)
        {
            next.FormatStateChanged += OnTargetFormatStateChanged;
            if (VisualRoot is not null && next.SettingsService is { } newSettings)
            {
                newSettings.Changed += OnSettingsChanged;
            }
        }

        RefreshActiveState();
        RefreshCapabilityVisibility();
        RefreshScreenplayVisibility();
    }

    private void DetachTarget()
    {
        if (Target is not null)
        {
            Target.FormatStateChanged -= OnTargetFormatStateChanged;
            if (Target.SettingsService is { } settings)
            {
                settings.Changed -= OnSettingsChanged;
            }
        }
    }

    private void AttachTarget()
    {
        var target = Target;
        if (target is null)
        {
            return;
        }

        // Explicitly unsubscribe before subscribing so a new-Target rebind (toolbar stays attached) cannot double-subscribe. When the
        // toolbar is detached first, DetachedFromVisualTree has already removed the old subscription; the unsubscribe here is then a no-op.
        target.FormatStateChanged -= OnTargetFormatStateChanged;
        // Without the preceding removal, re-attaching to the visual tree while Target is unchanged
        // would add the handler a second time, because OnPropertyChanged already subscribed it
        // when Target was set.
        target.FormatStateChanged += OnTargetFormatStateChanged;
        RefreshActiveState();
        RefreshCapabilityVisibility();
    }

    /// <summary>Hides each family the wired editor's capabilities say it lacks, so the palette is data-driven rather than hard-coded by host.</summary>
    private void RefreshCapabilityVisibility()
    {
        // PartRoot may still be null when Target is set before the template is built; AttachTarget
        // runs this again later.
        if (PartRoot is null)
        {
            return;
        }

        var capabilities = Target?.Capabilities;
        // The comparison with false (rather than a negation) means that a null Target or null
        // capabilities leaves every family shown; only an explicit false hides it.
        SetPresent(PartRoot, "hide-formatting", capabilities?.Formatting == false);
        SetPresent(PartRoot, "hide-lists", capabilities?.Lists == false);
    }

    /// <summary>Toggles the <paramref name="className"/> class on <paramref name="element"/>, the XAML visibility hook for capability gating.</summary>
    private static void SetPresent(Avalonia.StyledElement element, string className, bool present)
    {
        if (present)
        {
            // The Contains check keeps the class from being added twice, so one later Remove
            // always clears it.
            if (!element.Classes.Contains(className))
            {
                element.Classes.Add(className);
            }
        }
        else
        {
            element.Classes.Remove(className);
        }
    }

    private void OnTargetFormatStateChanged()
    {
        RefreshActiveState();
    }

    // Style submenu buttons sample their style's look: Title at 28, Heading 1/2/3 scaled from the base size by the shared heading
    // scales, Scene Heading at 12.6 and bold, Character and Transition bold, Parenthetical italic.
    private void ApplyStyleMenuTypography()
    {
        TitleButton.FontSize = 28d;
        // Headings scale from the 12-point base; for example a heading scale of 1.5 would give 18
        // points.
        Header1Button.FontSize = StyleMenuBaseFontSize * Text.Rendering.TextRenderMetrics.HeadingScale(1);
        Header2Button.FontSize = StyleMenuBaseFontSize * Text.Rendering.TextRenderMetrics.HeadingScale(2);
        Header3Button.FontSize = StyleMenuBaseFontSize * Text.Rendering.TextRenderMetrics.HeadingScale(3);
        SceneHeadingButton.FontSize = 12.6;
        SceneHeadingButton.FontWeight = FontWeight.Bold;
        CharacterButton.FontWeight = FontWeight.Bold;
        TransitionButton.FontWeight = FontWeight.Bold;
        ParentheticalButton.FontStyle = FontStyle.Italic;
    }

    // Platform-accurate modifier word on each primary-inline tooltip: code builds the literal per-OS phrase so the
    // hotkey hint matches the platform.
    private void SetPrimaryModifierTooltips()
    {
        var word = Shared.Input.PlatformModifiers.PrimaryDisplayName;
        ToolTip.SetTip(BoldButton, $"Bold ({word}+B)");
        ToolTip.SetTip(ItalicButton, $"Italic ({word}+I)");
        ToolTip.SetTip(UnderlineButton, $"Underline ({word}+U)");
    }

    /// <summary>
    /// Any kind not listed, null included, is labelled "Body".
    /// </summary>
    private static string StyleLabelFor(VisualCore.Text.FormatKind? kind) => kind switch
    {
        VisualCore.Text.FormatKind.Title => "Title",
        VisualCore.Text.FormatKind.Heading1 => "Heading 1",
        VisualCore.Text.FormatKind.Heading2 => "Heading 2",
        VisualCore.Text.FormatKind.Heading3 => "Heading 3",
        VisualCore.Text.FormatKind.SceneBreak => "Scene break",
        VisualCore.Text.FormatKind.SceneHeading => "Scene Heading",
        VisualCore.Text.FormatKind.ScreenAction => "Action",
        VisualCore.Text.FormatKind.Character => "Character",
        VisualCore.Text.FormatKind.Dialogue => "Dialogue",
        VisualCore.Text.FormatKind.Parenthetical => "Parenthetical",
        VisualCore.Text.FormatKind.Transition => "Transition",
        _ => "Body"
    };

    // Toolbar buttons reflect the selection/caret's format state (inline, paragraph, list and alignment); with no target every
    // button is released and the style label reads "Body".
    private void RefreshActiveState()
    {
        // Named parts may not exist yet if a property change arrives before InitializeComponent
        // completes; returning early keeps this safe to call from OnPropertyChanged.
        if (BoldButton is null)
        {
            return;
        }

        RefreshColorPreview();

        // With no editor, every button is released and the label falls back to "Body"; the colour
        // preview has already been refreshed above.
        if (Target is not { } editor)
        {
            foreach (var button in FormatButtons())
            {
                SetActive(button, false);
            }
            StyleLabelText.Text = StyleLabelFor(null);
            return;
        }

        var state = editor.CurrentFormatState();
        var inline = state.InlineKinds;
        bool hasStyle(VisualCore.Text.FormatKind kind) => inline.Contains(kind);

        SetActive(BoldButton, hasStyle(VisualCore.Text.FormatKind.Bold));
        SetActive(ItalicButton, hasStyle(VisualCore.Text.FormatKind.Italic));
        SetActive(UnderlineButton, hasStyle(VisualCore.Text.FormatKind.Underline));
        SetActive(StrikethroughButton, hasStyle(VisualCore.Text.FormatKind.Strikethrough));
        // The colour buttons count as active whenever any colour of that kind is present, whatever
        // its value.
        SetActive(TextColorButton, editor.CurrentInlineColor(VisualCore.Text.FormatKind.TextColor) is not null);
        SetActive(HighlightButton, editor.CurrentInlineColor(VisualCore.Text.FormatKind.Highlight) is not null);

        var kind = state.ParagraphKind;
        StyleLabelText.Text = StyleLabelFor(kind);
        // A null paragraph kind means plain body text, matching the "Body" fallback in
        // StyleLabelFor.
        SetActive(BodyButton, kind is null);
        SetActive(TitleButton, kind == VisualCore.Text.FormatKind.Title);
        SetActive(Header1Button, kind == VisualCore.Text.FormatKind.Heading1);
        SetActive(Header2Button, kind == VisualCore.Text.FormatKind.Heading2);
        SetActive(Header3Button, kind == VisualCore.Text.FormatKind.Heading3);
        SetActive(SceneBreakButton, kind == VisualCore.Text.FormatKind.SceneBreak);
        SetActive(SceneHeadingButton, kind == VisualCore.Text.FormatKind.SceneHeading);
        SetActive(ScreenActionButton, kind == VisualCore.Text.FormatKind.ScreenAction);
        SetActive(CharacterButton, kind == VisualCore.Text.FormatKind.Character);
        SetActive(DialogueButton, kind == VisualCore.Text.FormatKind.Dialogue);
        SetActive(ParentheticalButton, kind == VisualCore.Text.FormatKind.Parenthetical);
        SetActive(TransitionButton, kind == VisualCore.Text.FormatKind.Transition);

        var listKind = state.ListKind;
        var bulletActive = listKind == VisualCore.Text.FormatKind.Bullet;
        var numberedActive = listKind == VisualCore.Text.FormatKind.Numbered;
        SetActive(BulletButton, bulletActive);
        SetActive(NumberedButton, numberedActive);
        // The list flyout button lights for either list kind, mirroring the alignment flyout.
        SetActive(ListButton, bulletActive || numberedActive);

        // Alignment buttons mirror Bold/Italic; the flyout button also lights whenever a non-left alignment is active, so it reads
        // active even with the menu closed.
        var align = state.Alignment;
        // A null alignment counts as left, so both left buttons light when no explicit alignment
        // is stored.
        var alignLeftActive = align is null;
        var alignCenterActive = align == VisualCore.Text.FormatKind.AlignCenter;
        var alignRightActive = align == VisualCore.Text.FormatKind.AlignRight;
        var alignJustifyActive = align == VisualCore.Text.FormatKind.AlignJustify;
        SetActive(AlignLeftButton, alignLeftActive);
        SetActive(AlignLeftInlineButton, alignLeftActive);
        SetActive(AlignCenterButton, alignCenterActive);
        SetActive(AlignCenterInlineButton, alignCenterActive);
        SetActive(AlignRightButton, alignRightActive);
        SetActive(AlignRightInlineButton, alignRightActive);
        SetActive(AlignJustifyButton, alignJustifyActive);
        SetActive(AlignJustifyInlineButton, alignJustifyActive);
        // The flyout button lights for any alignment other than the default left (align null), so
        // the choice is visible with the menu closed.
        SetActive(AlignFlyoutButton, !alignLeftActive);
    }

    private Button[] FormatButtons() =>
    [
        BoldButton, ItalicButton, UnderlineButton, StrikethroughButton, TextColorButton, HighlightButton,
        BodyButton, TitleButton, Header1Button, Header2Button, Header3Button, SceneBreakButton,
        SceneHeadingButton, ScreenActionButton, CharacterButton, DialogueButton, ParentheticalButton, TransitionButton,
        ListButton, BulletButton, NumberedButton, AlignFlyoutButton, AlignLeftButton, AlignCenterButton, AlignRightButton, AlignJustifyButton,
        AlignLeftInlineButton, AlignCenterInlineButton, AlignRightInlineButton, AlignJustifyInlineButton
    ];

    // Brushes for the pressed state come from the theme's accent resources (AccentFillColorDefaultBrush / TextOnAccentFillColorPrimaryBrush),
    // resolved once on activation and on theme change rather than per-call.
    private void RefreshActiveBrushes()
    {
        _activeFill = this.FindResource("AccentFillColorDefaultBrush") as IBrush;
        _activeText = this.FindResource("TextOnAccentFillColorPrimaryBrush") as IBrush;

        foreach (var button in FormatButtons())
        {
            ApplyActiveFill(button, button.Classes.Contains(ActiveClass));
        }
    }

    private void SetActive(Button button, bool active)
    {
        if (active)
        {
            // The same guard avoids firing the Classes.CollectionChanged handler, and so
            // re-running ApplyActiveFill, when the state has not changed.
            if (!button.Classes.Contains(ActiveClass))
            {
                button.Classes.Add(ActiveClass);
            }
        }
        else
        {
            button.Classes.Remove(ActiveClass);
        }
    }

    // The accent fill rides the template's PART_ContentPresenter (Background/BorderBrush/Foreground), not the Button itself.
    // Cleared → the presenter falls back to its styled chrome.
    private void ApplyActiveFill(Button button, bool active)
    {
        // Apply the template if not yet done (e.g. before Measure on first build) so the PART_ContentPresenter exists in the visual tree.
        button.ApplyTemplate();

        // Match by the template part's name.
        var presenter = button.GetVisualDescendants().OfType<ContentPresenter>()
            .FirstOrDefault(child => child.Name == "PART_ContentPresenter");
        // With no presenter, for example under a retemplated button lacking this part, the call
        // does nothing.
        if (presenter is null)
        {
            return;
        }

        // Both brushes must have resolved; if either theme resource is missing, the button falls
        // back to its styled chrome even while it carries the active class, rather than showing a
        // half-applied accent.
        if (active && _activeFill is not null && _activeText is not null)
        {
            presenter.Background = _activeFill;
            presenter.BorderBrush = _activeFill;
            presenter.Foreground = _activeText;
        }
        else
        {
            // Clearing the local values, instead of assigning null, lets the template's own styles
            // supply the brush again.
            presenter.ClearValue(ContentPresenter.BackgroundProperty);
            presenter.ClearValue(ContentPresenter.BorderBrushProperty);
            presenter.ClearValue(ContentPresenter.ForegroundProperty);
        }
    }

    private void OnBoldClick(object? sender, RoutedEventArgs e)
    {
        Apply(editor => editor.ToggleInlineFormat(VisualCore.Text.FormatKind.Bold));
    }

    private void OnItalicClick(object? sender, RoutedEventArgs e)
    {
        Apply(editor => editor.ToggleInlineFormat(VisualCore.Text.FormatKind.Italic));
    }

    private void OnUnderlineClick(object? sender, RoutedEventArgs e)
    {
        Apply(editor => editor.ToggleInlineFormat(VisualCore.Text.FormatKind.Underline));
    }

    private void OnStrikethroughClick(object? sender, RoutedEventArgs e)
    {
        Apply(editor => editor.ToggleInlineFormat(VisualCore.Text.FormatKind.Strikethrough));
    }

    private void OnBodyClick(object? sender, RoutedEventArgs e)
    {
        ApplyStyle(editor => editor.SetParagraphFormat(null));
    }

    private void OnTitleClick(object? sender, RoutedEventArgs e)
    {
        ApplyStyle(editor => editor.SetParagraphFormat(VisualCore.Text.FormatKind.Title));
    }

    private void OnHeader1Click(object? sender, RoutedEventArgs e)
    {
        ApplyStyle(editor => editor.SetParagraphFormat(VisualCore.Text.FormatKind.Heading1));
    }

    private void OnHeader2Click(object? sender, RoutedEventArgs e)
    {
        ApplyStyle(editor => editor.SetParagraphFormat(VisualCore.Text.FormatKind.Heading2));
    }

    private void OnHeader3Click(object? sender, RoutedEventArgs e)
    {
        ApplyStyle(editor => editor.SetParagraphFormat(VisualCore.Text.FormatKind.Heading3));
    }
}
