using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.Dialogs;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.Themes;
using Elvoro.Rendering.Effects;
using Elvoro.VisualCore.Effects;

namespace Elvoro.AvaloniaUI.FocusReading;

/// <summary>
/// Owns the shared atmosphere controls plus the focus-mode toggle and the fullscreen
/// shell-effect suspension, so every host surface behaves identically. Host involvement
/// is limited to optional callbacks for host-only behaviours and
/// <see cref="SetFocusMode"/>/<see cref="EnterPresentation"/> for the host to drive.
/// Constructed with references to the controls of the host view.
/// </summary>
public sealed class AtmosphereController : IDisposable
{
    private readonly FocusChrome _chrome;
    private readonly FocusSurface? _surface;
    private readonly IThemeService _themeService;
    private readonly ISettingsService _settings;
    private readonly AmbientRenderer? _shellAmbientRenderer;
    private readonly Action<bool>? _onFocusModeChanged;
    private readonly Action? _onChromeHiddenWhileFocused;
    private readonly IReadOnlyList<Control> _fadeTargets;
    private bool _popupTrackingWired;

    public AtmosphereController(
        FocusChrome chrome,
        FocusSurface? surface,
        IThemeService themeService,
        ISettingsService settings,
        AmbientRenderer? shellAmbientRenderer = null,
        Action<bool>? onFocusModeChanged = null,
        Action? onChromeHiddenWhileFocused = null,
        IReadOnlyList<Control>? additionalFadeTargets = null)
    {
        _chrome = chrome ?? throw new ArgumentNullException(nameof(chrome));
        _surface = surface;
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _shellAmbientRenderer = shellAmbientRenderer;
        _onFocusModeChanged = onFocusModeChanged;
        _onChromeHiddenWhileFocused = onChromeHiddenWhileFocused;
        // The chrome is always element 0; RefreshChromeVisibility relies on that ordering to tell
        // chrome hover from hover over the rest of the surface.
        _fadeTargets = new List<Control> { chrome }.Concat(additionalFadeTargets ?? []).ToList();
        // One hover flag per fade target, sized once here; the target list never changes
        // afterwards.
        _pointerOverFadeTarget = new bool[_fadeTargets.Count];
        WireChromeFade();
        // Toggling reads the stored flag rather than the toggle's checked state, so SetFocusMode
        // stays the single place that syncs the two.
        _chrome.FocusModeToggle.Click += (_, _) => SetFocusMode(!_focusModeActive);
    }

    private static readonly TimeSpan ChromeFadeDuration = TimeSpan.FromMilliseconds(180);

    private readonly bool[] _pointerOverFadeTarget;
    private IDisposable? _facingThemeBinding;
    private IDisposable? _dimThemeBinding;
    /// <summary>Shell-effect suspension held once fullscreen presentation is entered.</summary>
    private IDisposable? _shellSuspension;
    /// <summary>Current session facing colour; null = theme-owned (the theme's facing brush).</summary>
    private Color? _facingColor;

    private AmbientEffectType _effect;
    private bool _focusModeActive;

    /// <summary>Whether focus mode is currently on.</summary>
    public bool FocusModeActive => _focusModeActive;

    public AmbientEffectType CurrentEffect => _effect;

    /// <summary>Current intensity slider value.</summary>
    public double CurrentIntensity => _chrome.IntensitySlider.Value;

    /// <summary>Intensity seeded from settings (clamped to 0..1) by <see cref="SeedAppearance"/>.</summary>
    public double SeedIntensity { get; private set; }

    /// <summary>Null = the facing colour tracks the theme (default); otherwise the session-only override.</summary>
    public Color? CurrentFacingColor => _facingColor;

    /// <summary>Seeds the shared atmosphere controls from the active theme and shared doc settings.</summary>
    public void SeedAppearance()
    {
        _chrome.ThemeBox.ItemsSource = _themeService.Available;
        _chrome.ThemeBox.SelectedItem = _themeService.Current;
        // Handlers are attached after the initial selection is set, so seeding does not run them;
        // calling SeedAppearance twice would attach them twice.
        _chrome.ThemeBox.SelectionChanged += OnThemeSelected;

        _chrome.EffectBox.DisplayMemberBinding = new Avalonia.Data.Binding(nameof(AmbientEffectChoice.Label));
        _effect = _settings.Current.AmbientEffect;
        RefreshEffectChoices();
        _chrome.EffectBox.SelectionChanged += OnEffectSelected;

        // Stored intensity is clamped to 0..1 before it reaches the slider; for example 1.4 seeds
        // as 1.0.
        SeedIntensity = Math.Clamp(_settings.Current.AmbientEffectIntensity, 0, 1);
        _chrome.IntensitySlider.Value = SeedIntensity;
        _chrome.IntensitySlider.PropertyChanged += OnIntensitySliderChanged;

        // Without a surface there is no facing column or dim layer, so their controls are hidden
        // and no paper-colour handlers are attached.
        if (_surface is null)
        {
            _chrome.ShowFacingColor = false;
            _chrome.ShowDim = false;
            return;
        }

        var dim = Math.Clamp(_settings.Current.DraftFocusDim, 0, 1);
        _surface.DimOpacity = dim;

        // Apply the seeded effect to this surface's own background/foreground effect containers.
        ApplyEffectToSurface(_effect);

        var facingHex = _settings.Current.DraftFocusColumnBackground;
        // An empty or unparseable stored colour falls back to the theme-owned brush rather than
        // failing.
        if (!string.IsNullOrWhiteSpace(facingHex)
            && Color.TryParse(facingHex, out var facingColor))
            ApplyFacingColor(facingColor);
        else
            BindThemeFacingColor();
        UpdateFacingSwatch();

        _chrome.PaperColorButton.Click += OnPaperColorButtonClick;
        _chrome.PaperColorReset.Click += (_, _) => ResetFacingColor();
    }

    /// <summary>
    /// Called by the host when presenting: in fullscreen the shell's ambient effect is
    /// suspended (held until disposal); focus mode is switched off either way.
    /// </summary>
    public void EnterPresentation(bool fullscreen)
    {
        // Only the first fullscreen entry takes a suspension; later calls keep it, so exactly one
        // is held until Dispose.
        if (fullscreen && _shellSuspension is null)
            _shellSuspension = _shellAmbientRenderer?.PushSuspension();
        SetFocusMode(false);
    }

    /// <summary>
    /// Keeps the chrome visible while any <see cref="ComboBox"/> or flyout <see cref="Button"/>
    /// inside the tracked fade targets has an open dropdown, so the dropdown list (which
    /// renders outside the fade surface, as a popup layer control) isn't yanked away by
    /// <see cref="RefreshChromeVisibility"/> the instant the pointer leaves for it.
    ///
    /// <para>Targets' visual trees may not exist yet when first called (most callers wire
    /// this during <c>Loaded</c>, before layout): when nothing in any target is loaded, this
    /// defers to the first <see cref="Control.Loaded"/> of any target rather than walking a
    /// tree that doesn't exist yet.</para>
    /// </summary>
    public void WirePopupTracking()
    {
        if (_popupTrackingWired)
            return;

        // Wiring is deferred only when no target is loaded; if any one is loaded, the walk runs at
        // once over the trees that exist.
        if (_fadeTargets.All(target => !target.IsLoaded))
        {
            foreach (var target in _fadeTargets)
                target.Loaded += OnFadeTargetLoaded;
        }
        else
        {
            WirePopupTrackingCore();
        }
    }

    private void OnFadeTargetLoaded(object? sender, RoutedEventArgs e)
    {
        // Every target's Loaded handler is removed on the first one to fire, so the core wiring
        // runs once from this path.
        foreach (var target in _fadeTargets)
            target.Loaded -= OnFadeTargetLoaded;
        WirePopupTrackingCore();
    }

    private void WirePopupTrackingCore()
    {
        if (_popupTrackingWired)
            return;
        // The flag is set here, not in WirePopupTracking, so deferred and direct paths both stay
        // idempotent.
        _popupTrackingWired = true;

        foreach (var target in _fadeTargets)
        {
            // The walk happens once; combo boxes or flyout buttons added to the trees later are
            // not tracked.
            foreach (var comboBox in target.GetVisualDescendants().OfType<ComboBox>())
            {
                comboBox.PropertyChanged += (_, change) =>
                {
                    if (change.Property != ComboBox.IsDropDownOpenProperty)
                        return;
                    if (change.GetNewValue<bool>())
                        HoldChromeForPopup();
                    else
                        ReleaseChromeForPopup();
                };
            }

            foreach (var button in target.GetVisualDescendants().OfType<Button>())
            {
                var flyout = button.Flyout;
                if (flyout is null)
                    continue;
                flyout.Opened += (_, _) => HoldChromeForPopup();
                flyout.Closed += (_, _) => ReleaseChromeForPopup();
            }
        }
    }

    public void SetFocusMode(bool active)
    {
        _focusModeActive = active;
        _chrome.FocusModeToggle.IsChecked = active;
        _onFocusModeChanged?.Invoke(active);
        RefreshChromeVisibility();
    }

    /// <summary>
    /// Gives every fade target a <see cref="ChromeFadeDuration"/> opacity transition and
    /// tracks whether the pointer is over each of them.
    /// </summary>
    private void WireChromeFade()
    {
        for (var index = 0; index < _fadeTargets.Count; index++)
        {
            // Copies the loop index so each pointer handler keeps its own slot rather than sharing
            // the loop variable.
            var i = index;
            var target = _fadeTargets[index];
            target.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Avalonia.Visual.OpacityProperty,
                    Duration = ChromeFadeDuration,
                },
            };
            target.PointerEntered += (_, _) => { _pointerOverFadeTarget[i] = true; RefreshChromeVisibility(); };
            target.PointerExited += (_, _) => { _pointerOverFadeTarget[i] = false; RefreshChromeVisibility(); };
        }
    }

    private void RefreshChromeVisibility()
    {
        // _pointerOverFadeTarget[0] is always the chrome itself (_fadeTargets lists the
        // chrome first).
        var pointerOverChrome = _pointerOverFadeTarget[0];
        var pointerOverRestOfSurface = _pointerOverFadeTarget.Skip(1).Any(over => over);
        var chromeOpen = FullscreenChromeAutoHide.ShouldShowChrome(
            isFullscreen: true,
            focusModeActive: _focusModeActive,
            openPopupCount: _openPopupCount,
            pointerOverChrome: pointerOverChrome,
            pointerOverToolsRow: pointerOverRestOfSurface);
        var opacity = chromeOpen ? 1.0 : 0.0;
        // Comparing against the chrome's opacity alone works because every target is always set to
        // the same value together.
        if (_chrome.Opacity == opacity)
            return;
        // The callback fires only on an actual transition to hidden while keyboard focus sits
        // inside a fading target.
        if (!chromeOpen
            && _fadeTargets.Any(target => target.IsKeyboardFocusWithin))
            _onChromeHiddenWhileFocused?.Invoke();
        foreach (var target in _fadeTargets)
            target.Opacity = opacity;
    }

    /// <summary>Counter (not boolean): several popups can be open together;
    /// chrome stays visible until the last one closes.</summary>
    private int _openPopupCount;

    private void HoldChromeForPopup()
    {
        _openPopupCount++;
        RefreshChromeVisibility();
    }

    private void ReleaseChromeForPopup()
    {
        // Clamped at zero so an unmatched close cannot drive the count negative and keep the
        // chrome shown too long.
        _openPopupCount = Math.Max(0, _openPopupCount - 1);
        RefreshChromeVisibility();
    }

    private void OnThemeSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_chrome.ThemeBox.SelectedItem is not ThemeDefinition theme)
            return;
        // Reselecting the current theme, including the assignment made during seeding, does not
        // apply it again.
        if (ReferenceEquals(theme, _themeService.Current))
            return;
        _themeService.Apply(theme);
        RefreshEffectChoices(); // effect choices follow the theme's light/dark mode
    }

    private void RefreshEffectChoices()
    {
        var choices = AmbientEffectCatalog.ItemsFor(_themeService.Current.IsDark);
        // The handler is detached while the list is swapped so replacing ItemsSource and selection
        // does not count as a user pick.
        _chrome.EffectBox.SelectionChanged -= OnEffectSelected;
        _chrome.EffectBox.ItemsSource = choices;
        _chrome.EffectBox.SelectedItem = CurrentEffectChoice(choices);
        _chrome.EffectBox.SelectionChanged += OnEffectSelected;
    }

    private void OnEffectSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (_chrome.EffectBox.SelectedItem is not AmbientEffectChoice choice)
            return;
        _effect = choice.Type;
        ApplyEffectToSurface(_effect);
    }

    private AmbientEffectChoice CurrentEffectChoice(IReadOnlyList<AmbientEffectChoice> choices)
    {
        foreach (var choice in choices)
        {
            if (choice.Type == _effect)
                return choice;
        }
        // When the stored effect is not offered for this light/dark mode, the first choice is
        // shown but _effect is left unchanged.
        return choices[0];
    }

    /// <summary>
    /// Sets the effect override on this surface's own background and foreground effect
    /// containers, independent of the shared ambient-effect setting.
    /// </summary>
    private void ApplyEffectToSurface(AmbientEffectType type)
    {
        if (_surface is null)
            return;
        _surface.BackgroundEffect.EffectOverride = type;
        _surface.ForegroundEffect.EffectOverride = type;
    }

    /// <summary>
    /// Pushes the slider's current value to settings and to both effect containers through
    /// <see cref="IAmbientPlacement.SetIntensity"/>.
    /// </summary>
    private void OnIntensitySliderChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != RangeBase.ValueProperty)
            return;
        ApplyIntensityLive(_chrome.IntensitySlider.Value);
    }

    private void ApplyIntensityLive(double value)
    {
        // The settings value is written even without a surface, so intensity persists on hosts
        // that only show the chrome.
        _settings.Current.AmbientEffectIntensity = value;
        if (_surface is null)
            return;

        var intensity = (float)value;
        ((IAmbientPlacement)_surface.BackgroundEffect).SetIntensity(intensity);
        ((IAmbientPlacement)_surface.ForegroundEffect).SetIntensity(intensity);
    }

    /// <summary>
    /// Session-only facing-column colour: updates this surface's rendered element only,
    /// with no settings write.
    /// </summary>
    public async Task ApplyPaperColorPickAsync(Func<Action<Color>, Task<Color?>> showPicker)
    {
        if (_surface is null)
            return; // no facing column on this surface
        var result = await showPicker(PreviewFacingColor);
        // A null result means the picker was cancelled, which undoes the live preview.
        if (result is not { } chosen)
        {
            // Cancelled: restore whatever colour was committed to the element before the dialog.
            RestoreFacingColorPreview();
            return;
        }
        ApplyFacingColor(chosen);
        UpdateFacingSwatch();
    }

    private async void OnPaperColorButtonClick(object? sender, RoutedEventArgs e)
    {
        await ApplyPaperColorPickAsync(preview =>
            ColorPickerDialog.ShowAsync(
                "Facing colour",
                CurrentFacingColorSeed(),
                TopLevel.GetTopLevel(_chrome),
                preview,
                false));
    }

    /// <summary>Current committed facing colour — session override, else the rendered brush's solid colour (theme-owned), else near-black.</summary>
    private Color CurrentFacingColorSeed()
    {
        if (_facingColor is { } session)
            return session;
        return _surface?.FacingLayer.Background is ISolidColorBrush brush
            ? brush.Color
            : Color.FromRgb(0x1F, 0x1F, 0x1F);
    }

    /// <summary>Live preview while the picker drags: clears the theme bindings and swaps the element's brush directly.</summary>
    private void PreviewFacingColor(Color color)
    {
        if (_surface is null)
            return;
        // Theme bindings are dropped before the preview brush is set; otherwise a theme change
        // during the drag would overwrite the preview.
        ClearFacingThemeBindings();
        _surface.SetFacingBrush(new SolidColorBrush(color));
        _chrome.PaperColorSwatch.Background = new SolidColorBrush(color);
    }

    private void RestoreFacingColorPreview()
    {
        // With no session override the theme binding is rebuilt, since previewing removed it.
        if (_facingColor is { } session)
            _surface?.SetFacingBrush(new SolidColorBrush(session));
        else
            BindThemeFacingColor();
        UpdateFacingSwatch();
    }

    private void ApplyFacingColor(Color color)
    {
        _facingColor = color;
        ClearFacingThemeBindings();
        _surface?.SetFacingBrush(new SolidColorBrush(color));
    }

    /// <summary>Returns the surface to the theme's facing brush (reset affordance).</summary>
    private void ResetFacingColor()
    {
        _facingColor = null;
        BindThemeFacingColor();
        UpdateFacingSwatch();
    }

    private void BindThemeFacingColor()
    {
        if (_surface is null)
            return;
        ClearFacingThemeBindings();
        // Facing and dim layers both follow the same page-background resource, so the dim wash
        // matches the column while theme-owned.
        _facingThemeBinding = _surface.FacingLayer.Bind(
            Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ApplicationPageBackgroundThemeBrush"));
        _dimThemeBinding = _surface.DimLayer.Bind(
            Border.BackgroundProperty,
            new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ApplicationPageBackgroundThemeBrush"));
    }

    private void ClearFacingThemeBindings()
    {
        // Both bindings are disposed and nulled together, so calling this repeatedly, as Dispose
        // does, is harmless.
        _facingThemeBinding?.Dispose();
        _facingThemeBinding = null;
        _dimThemeBinding?.Dispose();
        _dimThemeBinding = null;
    }

    /// <summary>Paints the swatch with the committed facing colour — session override directly, else the rendered brush's resolved colour (the swatch's own brush is a static copy it can't bind live).</summary>
    private void UpdateFacingSwatch()
    {
        // When the theme brush is not a solid colour, the swatch keeps whatever it last showed.
        if (_facingColor is { } session)
            _chrome.PaperColorSwatch.Background = new SolidColorBrush(session);
        else if (_surface?.FacingLayer.Background is ISolidColorBrush brush)
            _chrome.PaperColorSwatch.Background = new SolidColorBrush(brush.Color);
    }

    public void Dispose()
    {
        // Release the fullscreen shell-effect suspension, if one is held.
        _shellSuspension?.Dispose();
        _shellSuspension = null;
        ClearFacingThemeBindings();
    }
}
