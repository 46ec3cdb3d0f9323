using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Elvoro.AvaloniaUI.FocusReading;

/// <summary>
/// The shared Focus chrome: app theme, backdrop effect, facing
/// colour, dim and intensity, exposed as ONE control so the same chrome —
/// authored once in <c>FocusChrome.axaml</c> — can be hosted by every
/// consuming window. Consumers supply the navigation content (mode switcher
/// + editor-toolbar groups); the chrome owns presentation.
/// </summary>
public sealed partial class FocusChrome : UserControl
{
    /// <summary>Mode switcher + groups, injected by the consuming window.</summary>
    public static readonly StyledProperty<object?> NavigationContentProperty =
        AvaloniaProperty.Register<FocusChrome, object?>(nameof(NavigationContent));

    /// <summary>Tooltip text for the appearance cluster.</summary>
    public static readonly StyledProperty<string?> AppearanceToolTipProperty =
        AvaloniaProperty.Register<FocusChrome, string?>(
            nameof(AppearanceToolTip), "Focus appearance: theme, backdrop effect, dim and intensity");

    /// <summary>Dim veil opacity; bound two-way into <see cref="FocusDimControl"/>.</summary>
    public static readonly DirectProperty<FocusChrome, double> DimOpacityProperty =
        AvaloniaProperty.RegisterDirect<FocusChrome, double>(
            nameof(DimOpacity), c => c.DimOpacity, (c, v) => c.DimOpacity = v);

    /// <summary>The facing (desk) colour swatch row (default on).</summary>
    public static readonly StyledProperty<bool> ShowFacingColorProperty =
        AvaloniaProperty.Register<FocusChrome, bool>(nameof(ShowFacingColor), true);

    /// <summary>The dim control (default on).</summary>
    public static readonly StyledProperty<bool> ShowDimProperty =
        AvaloniaProperty.Register<FocusChrome, bool>(nameof(ShowDim), true);

    /// <summary>Header text of the appearance panel (project-wide Focus settings).</summary>
    public static readonly StyledProperty<string?> FlyoutHeaderTextProperty =
        AvaloniaProperty.Register<FocusChrome, string?>(nameof(FlyoutHeaderText), "SCENE");

    /// <summary>
    /// This backing field is the initial value of the direct property. It does not pass through the
    /// clamp; only values set later do.
    /// </summary>
    private double _dimOpacity = 0.88;

    /// <summary>The hosted navigation content (switcher + groups).</summary>
    public object? NavigationContent
    {
        // This is a styled property, so styles and inheritance can supply it. The ContentPresenter
        // binds it by element name through FocusChromeRoot.
        get => GetValue(NavigationContentProperty);
        set => SetValue(NavigationContentProperty, value);
    }

    /// <summary>Tooltip text for the appearance cluster.</summary>
    public string? AppearanceToolTip
    {
        get => GetValue(AppearanceToolTipProperty);
        set => SetValue(AppearanceToolTipProperty, value);
    }

    /// <summary>
    /// Dim veil opacity, clamped on set; the chrome binds it two-way into
    /// <see cref="FocusDimControl"/>.
    /// </summary>
    public double DimOpacity
    {
        get => _dimOpacity;
        // The value is clamped before it is stored and raised, so a two-way push from
        // FocusDimControl or a caller can be replaced by the clamped value. Readers of DimOpacity
        // and bound targets then see only clamped values.
        set => SetAndRaise(DimOpacityProperty, ref _dimOpacity,
            Elvoro.VisualCore.Effects.FocusVisualDefaults.ClampDimOpacity(value));
    }

    /// <summary>The facing-colour swatch row; default on.</summary>
    public bool ShowFacingColor
    {
        get => GetValue(ShowFacingColorProperty);
        set => SetValue(ShowFacingColorProperty, value);
    }

    /// <summary>The dim control; default on.</summary>
    public bool ShowDim
    {
        get => GetValue(ShowDimProperty);
        set => SetValue(ShowDimProperty, value);
    }

    /// <summary>Header text of the appearance panel (scope token; default "SCENE").</summary>
    public string? FlyoutHeaderText
    {
        // A null value leaves the flyout header blank; the "SCENE" default applies only while the
        // property is unset.
        get => GetValue(FlyoutHeaderTextProperty);
        set => SetValue(FlyoutHeaderTextProperty, value);
    }

    /// <summary>
    /// These expose the x:Name parts to code in the same assembly, so consuming windows can fill
    /// the combo boxes and wire handlers. The chrome itself never attaches behaviour.
    /// PartDimControl has no accessor because it is reached only through the DimOpacity binding.
    /// </summary>
    internal Button SceneButton => PartSceneButton;
    internal Border AppearanceDivider => PartAppearanceDivider;
    internal ComboBox ThemeBox => PartThemeBox;
    internal ComboBox EffectBox => PartEffectBox;
    internal Button PaperColorButton => PartPaperColorButton;
    internal Border PaperColorSwatch => PartPaperColorSwatch;
    internal Button PaperColorReset => PartPaperColorReset;
    internal Slider IntensitySlider => PartIntensitySlider;
    internal ToggleButton FocusModeToggle => PartFocusModeToggle;
    internal Border FocusModeDivider => PartFocusModeDivider;

    public FocusChrome()
    {
        // The Part* fields are assigned here from the XAML, so the internal accessors must not be
        // read before construction completes.
        InitializeComponent();
    }
}
