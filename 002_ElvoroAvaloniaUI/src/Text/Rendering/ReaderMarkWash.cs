/*
 * Produces translucent honey wash colours for reader marks. For derives each colour's alpha from
 * the exact or approximate tier, the reaction-only flag and the emphasis flag. The eight brushes
 * are built once from For, so BrushFor returns a shared instance without allocating. Static fields
 * initialize in textual order, so ReaderHoney must stay declared above the brush fields that read
 * it through For.
 */
using System;
using Avalonia.Media.Immutable;

namespace Elvoro.AvaloniaUI.Text.Rendering;

public static partial class ReaderMarkWash
{
    public static readonly Avalonia.Media.Color ReaderHoney =
        Avalonia.Media.Color.FromRgb(0xCF, 0xA8, 0x57);

    public const byte ExactAlpha = 64;
    public const byte ApproximateAlpha = 32;
    private const double StampScale = 1d / 3d;
    private const double EmphasisScale = 3d;

    private static readonly ImmutableSolidColorBrush ExactBrush = new(For(false, false), opacity: 1);
    private static readonly ImmutableSolidColorBrush ApproximateBrush = new(For(true, false), opacity: 1);
    private static readonly ImmutableSolidColorBrush ExactStampBrush = new(For(false, true), opacity: 1);
    private static readonly ImmutableSolidColorBrush ApproximateStampBrush = new(For(true, true), opacity: 1);
    private static readonly ImmutableSolidColorBrush ExactEmphasisBrush = new(For(false, false, true), opacity: 1);
    private static readonly ImmutableSolidColorBrush ApproximateEmphasisBrush = new(For(true, false, true), opacity: 1);
    private static readonly ImmutableSolidColorBrush ExactStampEmphasisBrush = new(For(false, true, true), opacity: 1);
    private static readonly ImmutableSolidColorBrush ApproximateStampEmphasisBrush = new(For(true, true, true), opacity: 1);

    /// <summary>
    /// The choice branches on emphasis, then on tier, then on reaction-only, and each combination
    /// maps to exactly one cached brush.
    /// </summary>
    public static ImmutableSolidColorBrush BrushFor(
        bool isApproximate, bool isReactionOnly, bool isEmphasized = false)
        => isEmphasized
            ? isApproximate
                ? isReactionOnly ? ApproximateStampEmphasisBrush : ApproximateEmphasisBrush
                : isReactionOnly ? ExactStampEmphasisBrush : ExactEmphasisBrush
            : isApproximate
                ? isReactionOnly ? ApproximateStampBrush : ApproximateBrush
                : isReactionOnly ? ExactStampBrush : ExactBrush;

    /// <summary>
    /// The alpha is rounded and then clamped to 1..255, so no combination turns fully transparent
    /// or overflows a byte. For example, an approximate stamp gives 32 × 1/3 = 10.67, which rounds
    /// to 11, and an exact emphasized mark gives 64 × 3 = 192.
    /// </summary>
    private static byte AlphaAt(byte tierAlpha, double scale)
        => (byte)Math.Clamp(Math.Round(tierAlpha * scale), 1, 255);

    /// <summary>
    /// The wash colour for one reader mark: <see cref="ReaderHoney"/> at the tier's alpha (exact or
    /// approximate), a third of it for a reaction-only stamp, three times it when emphasized.
    /// </summary>
    public static Avalonia.Media.Color For(bool isApproximate, bool isReactionOnly, bool isEmphasized = false)
    {
        var tierAlpha = isApproximate ? ApproximateAlpha : ExactAlpha;
        // The two factors multiply, so an emphasized stamp comes back to the plain tier alpha (1/3
        // × 3 = 1).
        var scale = (isReactionOnly ? StampScale : 1d) * (isEmphasized ? EmphasisScale : 1d);
        return Avalonia.Media.Color.FromArgb(AlphaAt(tierAlpha, scale), ReaderHoney.R, ReaderHoney.G, ReaderHoney.B);
    }
}
