/*
 * Defines a templated Avalonia control for tag identity art: a profile glyph or image, plus badge
 * settings for a color dot, an icon glyph, an icon image or a placeholder. Most styled properties
 * are plain inputs for sizes, corner radii, alignment, brushes and Phosphor weights, which its
 * template binds to. ProfileImage, IconGlyph, IconImage and ColorHex feed UpdateDerivedState,
 * which writes boolean flags and matching pseudo-classes for the template's styles. The recompute
 * runs when those inputs or the flags change, and once in OnApplyTemplate after AttachEditParts
 * receives the new template's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Elvoro.Rendering.Media.Phosphor;
using Elvoro.AvaloniaUI.Shared.Controls;

namespace Elvoro.AvaloniaUI.Shared.Controls;

public partial class TagIdentityArt : TemplatedControl
{
    /// <summary>
    /// The default art area is 86 by 76; UpdateDerivedState does not depend on these sizes.
    /// </summary>
    public static readonly StyledProperty<double> ArtWidthProperty =
        AvaloniaProperty.Register<TagIdentityArt, double>(nameof(ArtWidth), 86);

    public static readonly StyledProperty<double> ArtHeightProperty =
        AvaloniaProperty.Register<TagIdentityArt, double>(nameof(ArtHeight), 76);

    public static readonly StyledProperty<string?> ProfileGlyphProperty =
        AvaloniaProperty.Register<TagIdentityArt, string?>(nameof(ProfileGlyph));

    /// <summary>
    /// The profile glyph defaults to Regular weight, while IconWeight below defaults to Fill.
    /// </summary>
    public static readonly StyledProperty<PhosphorWeight> ProfileWeightProperty =
        AvaloniaProperty.Register<TagIdentityArt, PhosphorWeight>(nameof(ProfileWeight), PhosphorWeight.Regular);

    public static readonly StyledProperty<IBrush?> ProfileGlyphBrushProperty =
        AvaloniaProperty.Register<TagIdentityArt, IBrush?>(nameof(ProfileGlyphBrush));

    /// <summary>
    /// Typed as object, so any non-null value, whatever its type, counts as a profile image and
    /// turns HasProfileImage on.
    /// </summary>
    public static readonly StyledProperty<object?> ProfileImageProperty =
        AvaloniaProperty.Register<TagIdentityArt, object?>(nameof(ProfileImage));

    public static readonly StyledProperty<double> IconSizeProperty =
        AvaloniaProperty.Register<TagIdentityArt, double>(nameof(IconSize), 30);

    public static readonly StyledProperty<string?> IconGlyphProperty =
        AvaloniaProperty.Register<TagIdentityArt, string?>(nameof(IconGlyph));

    public static readonly StyledProperty<PhosphorWeight> IconWeightProperty =
        AvaloniaProperty.Register<TagIdentityArt, PhosphorWeight>(nameof(IconWeight), PhosphorWeight.Fill);

    public static readonly StyledProperty<object?> IconImageProperty =
        AvaloniaProperty.Register<TagIdentityArt, object?>(nameof(IconImage));

    public static readonly StyledProperty<IBrush?> GlyphBrushProperty =
        AvaloniaProperty.Register<TagIdentityArt, IBrush?>(nameof(GlyphBrush));

    /// <summary>
    /// Only null-ness matters here: any non-null string turns ShowColorDot on, and this class never
    /// parses the text.
    /// </summary>
    public static readonly StyledProperty<string?> ColorHexProperty =
        AvaloniaProperty.Register<TagIdentityArt, string?>(nameof(ColorHex));

    public static readonly StyledProperty<CornerRadius> SwatchCornerRadiusProperty =
        AvaloniaProperty.Register<TagIdentityArt, CornerRadius>(nameof(SwatchCornerRadius), new CornerRadius(10));

    public static readonly StyledProperty<double> CompactSwatchSizeProperty =
        AvaloniaProperty.Register<TagIdentityArt, double>(nameof(CompactSwatchSize), 32);

    public static readonly StyledProperty<CornerRadius> CompactSwatchCornerRadiusProperty =
        AvaloniaProperty.Register<TagIdentityArt, CornerRadius>(nameof(CompactSwatchCornerRadius), new CornerRadius(8));

    public static readonly StyledProperty<double> BadgeSizeProperty =
        AvaloniaProperty.Register<TagIdentityArt, double>(nameof(BadgeSize), 30);

    public static readonly StyledProperty<CornerRadius> BadgeCornerRadiusProperty =
        AvaloniaProperty.Register<TagIdentityArt, CornerRadius>(nameof(BadgeCornerRadius), new CornerRadius(8));

    public static readonly StyledProperty<Thickness> BadgePaddingProperty =
        AvaloniaProperty.Register<TagIdentityArt, Thickness>(nameof(BadgePadding), new Thickness(3));

    public static readonly StyledProperty<HorizontalAlignment> BadgeHorizontalAlignmentProperty =
        AvaloniaProperty.Register<TagIdentityArt, HorizontalAlignment>(nameof(BadgeHorizontalAlignment), HorizontalAlignment.Right);

    public static readonly StyledProperty<VerticalAlignment> BadgeVerticalAlignmentProperty =
        AvaloniaProperty.Register<TagIdentityArt, VerticalAlignment>(nameof(BadgeVerticalAlignment), VerticalAlignment.Bottom);

    /// <summary>
    /// These flags are outputs of UpdateDerivedState. A change to ShowColorDot, ShowIconGlyph,
    /// ShowIconPlaceholder or HasProfileImage re-enters the recompute. ShowIconBadge has no change
    /// handler.
    /// </summary>
    public static readonly StyledProperty<bool> ShowIconBadgeProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(ShowIconBadge));

    public static readonly StyledProperty<bool> HasProfileImageProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(HasProfileImage));

    public static readonly StyledProperty<bool> ShowIconGlyphProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(ShowIconGlyph));

    public static readonly StyledProperty<bool> ShowIconPlaceholderProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(ShowIconPlaceholder));

    public static readonly StyledProperty<bool> ShowColorDotProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(ShowColorDot));

    /// <summary>
    /// Defaults to true; unlike the flags above it is a settable input and takes no part in the
    /// recompute.
    /// </summary>
    public static readonly StyledProperty<bool> CanPopOutProperty =
        AvaloniaProperty.Register<TagIdentityArt, bool>(nameof(CanPopOut), true);

    public double ArtWidth
    {
        get => GetValue(ArtWidthProperty);
        set => SetValue(ArtWidthProperty, value);
    }

    public double ArtHeight
    {
        get => GetValue(ArtHeightProperty);
        set => SetValue(ArtHeightProperty, value);
    }

    public string? ProfileGlyph
    {
        get => GetValue(ProfileGlyphProperty);
        set => SetValue(ProfileGlyphProperty, value);
    }

    public PhosphorWeight ProfileWeight
    {
        get => GetValue(ProfileWeightProperty);
        set => SetValue(ProfileWeightProperty, value);
    }

    public IBrush? ProfileGlyphBrush
    {
        get => GetValue(ProfileGlyphBrushProperty);
        set => SetValue(ProfileGlyphBrushProperty, value);
    }

    public object? ProfileImage
    {
        get => GetValue(ProfileImageProperty);
        set => SetValue(ProfileImageProperty, value);
    }

    public double IconSize
    {
        get => GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public string? IconGlyph
    {
        get => GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    public PhosphorWeight IconWeight
    {
        get => GetValue(IconWeightProperty);
        set => SetValue(IconWeightProperty, value);
    }

    public object? IconImage
    {
        get => GetValue(IconImageProperty);
        set => SetValue(IconImageProperty, value);
    }

    public IBrush? GlyphBrush
    {
        get => GetValue(GlyphBrushProperty);
        set => SetValue(GlyphBrushProperty, value);
    }

    public string? ColorHex
    {
        get => GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    public CornerRadius SwatchCornerRadius
    {
        get => GetValue(SwatchCornerRadiusProperty);
        set => SetValue(SwatchCornerRadiusProperty, value);
    }

    public double CompactSwatchSize
    {
        get => GetValue(CompactSwatchSizeProperty);
        set => SetValue(CompactSwatchSizeProperty, value);
    }

    public CornerRadius CompactSwatchCornerRadius
    {
        get => GetValue(CompactSwatchCornerRadiusProperty);
        set => SetValue(CompactSwatchCornerRadiusProperty, value);
    }

    public double BadgeSize
    {
        get => GetValue(BadgeSizeProperty);
        set => SetValue(BadgeSizeProperty, value);
    }

    public CornerRadius BadgeCornerRadius
    {
        get => GetValue(BadgeCornerRadiusProperty);
        set => SetValue(BadgeCornerRadiusProperty, value);
    }

    public Thickness BadgePadding
    {
        get => GetValue(BadgePaddingProperty);
        set => SetValue(BadgePaddingProperty, value);
    }

    public HorizontalAlignment BadgeHorizontalAlignment
    {
        get => GetValue(BadgeHorizontalAlignmentProperty);
        set => SetValue(BadgeHorizontalAlignmentProperty, value);
    }

    public VerticalAlignment BadgeVerticalAlignment
    {
        get => GetValue(BadgeVerticalAlignmentProperty);
        set => SetValue(BadgeVerticalAlignmentProperty, value);
    }

    /// <summary>
    /// The wrappers are get-only, so callers read the flags, and UpdateDerivedState writes them
    /// through SetValue.
    /// </summary>
    public bool ShowIconBadge => GetValue(ShowIconBadgeProperty);

    public bool HasProfileImage => GetValue(HasProfileImageProperty);

    public bool ShowIconGlyph => GetValue(ShowIconGlyphProperty);

    public bool ShowIconPlaceholder => GetValue(ShowIconPlaceholderProperty);

    public bool ShowColorDot => GetValue(ShowColorDotProperty);

    public bool CanPopOut
    {
        get => GetValue(CanPopOutProperty);
        set => SetValue(CanPopOutProperty, value);
    }

    /// <summary>
    /// Recomputation is driven by these change handlers and by OnApplyTemplate. HasProfileImage,
    /// ShowIconGlyph, ShowIconPlaceholder and ShowColorDot are derived values, but they are listed here so that the
    /// re-entrant pass in UpdateDerivedState can settle the flags that depend on them. Changes to
    /// the other properties do not trigger a recompute.
    /// </summary>
    static TagIdentityArt()
    {
        ProfileImageProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        HasProfileImageProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        ShowIconGlyphProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        ShowIconPlaceholderProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        ShowColorDotProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        ColorHexProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        IconGlyphProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
        IconImageProperty.Changed.AddClassHandler<TagIdentityArt>((control, _) => UpdateDerivedState(control));
    }

    /// <summary>
    /// Default property values never raise Changed, so without the recompute here a control whose
    /// inputs were never set would get no flags or pseudo-classes for its template.
    /// </summary>
    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Runs before the recompute so the parts found in the new name scope exist before
        // pseudo-classes change.
        AttachEditParts(e.NameScope);
        UpdateDerivedState(this);
    }

    /// <summary>
    /// Each SetValue that changes a flag raises its Changed handler and re-enters this method, so
    /// the flags settle through nested passes rather than in one pass. Example: with everything
    /// unset, the placeholder flag turns true and re-enters, setting ShowIconBadge true. If
    /// ColorHex then becomes non-null, ShowColorDot turns true and re-enters. That pass sets
    /// ShowIconPlaceholder false and re-enters again. It ends with ShowColorDot true,
    /// ShowIconPlaceholder false and ShowIconBadge true.
    /// </summary>
    private static void UpdateDerivedState(TagIdentityArt control)
    {
        // Computed first from the flags as they stood before this pass. Stale inputs are corrected
        // only when a later SetValue changes a flag and re-enters. Reordering these lines changes
        // which nested passes occur.
        control.SetValue(ShowIconBadgeProperty,
            control.ShowColorDot || control.ShowIconGlyph || control.ShowIconPlaceholder || control.IconImage is not null);
        // A SetValue that leaves the value unchanged raises no Changed event, so unchanged flags
        // stop the re-entry and the recursion ends.
        control.SetValue(HasProfileImageProperty, control.ProfileImage is not null);
        control.SetValue(ShowIconGlyphProperty, control.IconGlyph is not null);
        // Reads ShowIconGlyph as just updated but ShowColorDot before its update on the next line.
        // Example: with ColorHex newly non-null and no glyph or image, this still yields true. The
        // nested pass from the ShowColorDot change then sets it to false.
        control.SetValue(ShowIconPlaceholderProperty, !control.ShowColorDot && !control.ShowIconGlyph && control.IconImage is null);
        // Updated last, so its change triggers one more pass in which the badge and placeholder
        // flags see the new dot state.
        control.SetValue(ShowColorDotProperty, control.ColorHex is not null);
        // The profile pair is complementary, so exactly one of these two pseudo-classes is set at
        // any time for styles to select on.
        control.PseudoClasses.Set(":has-profile-image", control.HasProfileImage);
        control.PseudoClasses.Set(":no-profile-image", !control.HasProfileImage);
        control.PseudoClasses.Set(":has-color-dot", control.ShowColorDot);
        control.PseudoClasses.Set(":has-icon-glyph", control.ShowIconGlyph);
        // No flag exists for the icon image, so this pseudo-class reads IconImage directly; any
        // non-null object sets it.
        control.PseudoClasses.Set(":has-icon-image", control.IconImage is not null);
        // Set from the flag as it stands at the end of this pass. Outer passes run again after
        // nested ones return, so the last call leaves the pseudo-classes matching the final flag
        // values.
        control.PseudoClasses.Set(":has-icon-placeholder", control.ShowIconPlaceholder);
    }
}
