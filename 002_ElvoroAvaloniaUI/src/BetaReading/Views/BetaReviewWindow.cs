using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Elvoro.AppDomain.Settings;
using Elvoro.AvaloniaUI.BetaReading.ViewModels;
using Elvoro.AvaloniaUI.Composition;
using Elvoro.AvaloniaUI.Effects;
using Elvoro.AvaloniaUI.FocusReading;
using Elvoro.AvaloniaUI.Themes;

namespace Elvoro.AvaloniaUI.BetaReading.Views;

/// <summary>
/// The Beta Reading presentation window: a focus-reading presentation owning a
/// read-only review surface. Three pieces compose it: the <see cref="FocusSurface"/>
/// body, a <see cref="FocusChrome"/> for the exit button and the package title,
/// and a <see cref="BetaReviewSurfaceView"/> as the review pane. Esc closes.
///
/// The atmosphere behaviour — theme, the ambient effect, the dim opacity — lives in
/// the shared <see cref="AtmosphereController"/>.
///
/// The window owns no model logic: the <see cref="BetaReadingViewModel"/> is created
/// and loaded by the caller and handed in through <see cref="Initialize"/>.
/// </summary>
public partial class BetaReviewWindow : Window
{
    /// <summary>
    /// Tolerance for slider doubles: a stored dim of 0.300 and a live 0.3004 count as unchanged,
    /// while 0.302 counts as changed.
    /// </summary>
    private const double SliderEpsilon = 0.001;

    private AtmosphereController? _atmosphere;
    private ISettingsService? _settings;
    private BetaReadingViewModel? _model;

    public BetaReviewWindow()
    {
        InitializeComponent();
        PartExitButton.Click += (_, _) => Close();
        // Focusable so Esc closes the window even when the surface has no key focus.
        // Tunnel so the window sees the key before its children.
        Focusable = true;
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>The read-only surface the window is wired to — for the consistency tests.</summary>
    internal BetaReviewSurfaceView SurfaceForTests => PartReviewSurface;

    /// <summary>
    /// Sets an ambient-renderer host as the window's data context when a renderer is
    /// given, seeds the shared atmosphere controller and loads the model into the
    /// review surface.
    /// </summary>
    internal void Initialize(
        BetaReadingViewModel model,
        IThemeService themeService,
        ISettingsService settings,
        AmbientRenderer? ambientRenderer,
        IWindowFactory windowFactory)
    {
        // The ambient renderer may be null; the atmosphere controller is then built without it.
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(themeService);
        ArgumentNullException.ThrowIfNull(settings);

        Title = model.ReviewProjectTitle;
        PartPackageTitle.Text = model.ReviewProjectTitle;
        _settings = settings;
        _model = model;
        model.PropertyChanged += OnModelPropertyChanged;

        _atmosphere = new AtmosphereController(
            PartChrome,
            PartSurface,
            themeService,
            settings,
            ambientRenderer,
            PartReviewSurface.SetFocusMode,
            null,
            [PartReviewSurface.ChromeRow]);
        // Seed the live appearance before the model loads.
        _atmosphere.SeedAppearance();

        PartReviewSurface.Initialize(model, windowFactory, false);
        // The host is set once the surface holds its model, so the surface never binds to the host.
        // Without a renderer the data context is left as it was, and no ambient host is bound.
        if (ambientRenderer is not null)
        {
            DataContext = new AmbientRendererHost(ambientRenderer);
        }

        // Open in presentation mode, like the draft Focus window.
        _atmosphere.EnterPresentation(true);

        // Go full screen only once presentation mode has been entered.
        WindowState = WindowState.FullScreen;
        _atmosphere.WirePopupTracking();
    }

    protected override void OnClosed(EventArgs e)
    {
        // This must run before the controller is disposed and nulled below, because it reads the
        // controller's current values; once it is null, nothing is saved.
        PersistAppearance();
        if (_model is not null)
        {
            // Unsubscribe so the model, which outlives this window, stops calling back into a
            // closed window.
            _model.PropertyChanged -= OnModelPropertyChanged;
        }
        _model = null;
        // Detach the surface after the model reference is dropped so no further model events reach
        // it.
        PartReviewSurface.Detach();
        _atmosphere?.Dispose();
        _atmosphere = null;
        _settings = null;
        base.OnClosed(e);
    }

    private void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BetaReadingViewModel.HasReviewProject))
        {
            return;
        }

        // A null model also closes the window, so a review that ends or is cleared always takes
        // the reader down.
        if (_model?.HasReviewProject != true)
        {
            Close();
        }
    }

    /// <summary>
    /// Writes the reading atmosphere back to the settings store when the user settled
    /// on values different from the seeds.
    /// </summary>
    private void PersistAppearance()
    {
        if (_settings is null || _atmosphere is null)
        {
            return;
        }

        var settings = _settings.Current;
        // A missing facing colour becomes an empty string, so it compares and stores as the same
        // string form the settings hold.
        var colour = _atmosphere.CurrentFacingColor?.ToString() ?? string.Empty;
        // Save only when something moved beyond the slider tolerance. Dim and effect are compared
        // with the stored settings, but intensity is compared with the controller's seed, so a
        // seeded intensity that differs from the store alone does not trigger a write.
        if (Math.Abs(settings.DraftFocusDim - PartSurface.DimOpacity) <= SliderEpsilon
            && Math.Abs(_atmosphere.SeedIntensity - _atmosphere.CurrentIntensity) <= SliderEpsilon
            && settings.AmbientEffect == _atmosphere.CurrentEffect
            && colour == settings.DraftFocusColumnBackground)
        {
            return;
        }

        // All four values are written together once any one has changed, then applied as one
        // settings object.
        settings.DraftFocusDim = PartSurface.DimOpacity;
        settings.AmbientEffectIntensity = _atmosphere.CurrentIntensity;
        settings.AmbientEffect = _atmosphere.CurrentEffect;
        settings.DraftFocusColumnBackground = colour;
        _settings.Apply(settings);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        Close();
        // Mark it handled so the Esc press, seen on tunnel, does not also reach the review
        // surface.
        e.Handled = true;
    }
}
