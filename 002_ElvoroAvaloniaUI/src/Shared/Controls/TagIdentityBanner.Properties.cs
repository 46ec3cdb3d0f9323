using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Elvoro.AvaloniaUI.Shared.Media;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Controls;

public partial class TagIdentityBanner
{
    public static readonly StyledProperty<string?> ColorHexProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(ColorHex));

    public static readonly StyledProperty<string?> TagNameProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(TagName));

    public static readonly StyledProperty<string?> TypeNameProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(TypeName));

    public static readonly StyledProperty<bool> IsPovCharacterProperty =
        AvaloniaProperty.Register<TagIdentityBanner, bool>(nameof(IsPovCharacter));

    public static readonly StyledProperty<object?> ProfileImageProperty =
        AvaloniaProperty.Register<TagIdentityBanner, object?>(nameof(ProfileImage));

    public static readonly StyledProperty<string?> ProfileGlyphProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(ProfileGlyph));

    public static readonly StyledProperty<PhosphorWeight> ProfileWeightProperty =
        AvaloniaProperty.Register<TagIdentityBanner, PhosphorWeight>(nameof(ProfileWeight), PhosphorWeight.Regular);

    public static readonly StyledProperty<string?> ProfileColorHexProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(ProfileColorHex));

    public static readonly StyledProperty<object?> IconImageProperty =
        AvaloniaProperty.Register<TagIdentityBanner, object?>(nameof(IconImage));

    public static readonly StyledProperty<string?> IconGlyphProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(IconGlyph));

    public static readonly StyledProperty<PhosphorWeight> IconWeightProperty =
        AvaloniaProperty.Register<TagIdentityBanner, PhosphorWeight>(nameof(IconWeight), PhosphorWeight.Fill);

    public static readonly StyledProperty<string?> IconColorHexProperty =
        AvaloniaProperty.Register<TagIdentityBanner, string?>(nameof(IconColorHex));

    public static readonly StyledProperty<bool> HasProfileImageProperty =
        AvaloniaProperty.Register<TagIdentityBanner, bool>(nameof(HasProfileImage));

    public static readonly StyledProperty<bool> ShowNameProperty =
        AvaloniaProperty.Register<TagIdentityBanner, bool>(nameof(ShowName), true);

    public static readonly StyledProperty<bool> ShowTypeNameProperty =
        AvaloniaProperty.Register<TagIdentityBanner, bool>(nameof(ShowTypeName), true);

    /// <summary>Turns a tint hex into the art's glyph brush; no hex leaves the art's own brush.</summary>
    private static readonly IValueConverter HexBrush =
        new FuncValueConverter<string?, IBrush?>(hex => string.IsNullOrWhiteSpace(hex) ? null : TagBrush.FromHex(hex));

    /// <summary>The tag colour, drawn as the art's swatch and the type dot.</summary>
    public string? ColorHex
    {
        get => GetValue(ColorHexProperty);
        set => SetValue(ColorHexProperty, value);
    }

    /// <summary>The tag's name, the banner title.</summary>
    public string? TagName
    {
        get => GetValue(TagNameProperty);
        set => SetValue(TagNameProperty, value);
    }

    /// <summary>The tag type's name, under the title and as the art's tooltip.</summary>
    public string? TypeName
    {
        get => GetValue(TypeNameProperty);
        set => SetValue(TypeNameProperty, value);
    }

    /// <summary>Shows the "POV character" line.</summary>
    public bool IsPovCharacter
    {
        get => GetValue(IsPovCharacterProperty);
        set => SetValue(IsPovCharacterProperty, value);
    }

    /// <summary>The tag's profile picture, when it has one.</summary>
    public object? ProfileImage
    {
        get => GetValue(ProfileImageProperty);
        set => SetValue(ProfileImageProperty, value);
    }

    /// <summary>The profile glyph drawn when there is no picture.</summary>
    public string? ProfileGlyph
    {
        get => GetValue(ProfileGlyphProperty);
        set => SetValue(ProfileGlyphProperty, value);
    }

    /// <summary>Weight of the profile glyph.</summary>
    public PhosphorWeight ProfileWeight
    {
        get => GetValue(ProfileWeightProperty);
        set => SetValue(ProfileWeightProperty, value);
    }

    /// <summary>Tint of the profile glyph.</summary>
    public string? ProfileColorHex
    {
        get => GetValue(ProfileColorHexProperty);
        set => SetValue(ProfileColorHexProperty, value);
    }

    /// <summary>The tag's icon image, when it has one.</summary>
    public object? IconImage
    {
        get => GetValue(IconImageProperty);
        set => SetValue(IconImageProperty, value);
    }

    /// <summary>The icon glyph drawn when there is no icon image.</summary>
    public string? IconGlyph
    {
        get => GetValue(IconGlyphProperty);
        set => SetValue(IconGlyphProperty, value);
    }

    /// <summary>Weight of the icon glyph.</summary>
    public PhosphorWeight IconWeight
    {
        get => GetValue(IconWeightProperty);
        set => SetValue(IconWeightProperty, value);
    }

    /// <summary>Tint of the icon glyph.</summary>
    public string? IconColorHex
    {
        get => GetValue(IconColorHexProperty);
        set => SetValue(IconColorHexProperty, value);
    }

    /// <summary>Chooses the profile layout (picture and badge) over the compact icon layout.</summary>
    public bool HasProfileImage
    {
        get => GetValue(HasProfileImageProperty);
        set => SetValue(HasProfileImageProperty, value);
    }

    /// <summary>Shows the title; a host that shows the name elsewhere turns it off.</summary>
    public bool ShowName
    {
        get => GetValue(ShowNameProperty);
        set => SetValue(ShowNameProperty, value);
    }

    /// <summary>Shows the type row.</summary>
    public bool ShowTypeName
    {
        get => GetValue(ShowTypeNameProperty);
        set => SetValue(ShowTypeNameProperty, value);
    }

    /// <summary>The banner is drawn by <see cref="BannerTemplate"/>; there is no markup file.</summary>
    private void InitializeComponent() => Template = BannerTemplate;
}
