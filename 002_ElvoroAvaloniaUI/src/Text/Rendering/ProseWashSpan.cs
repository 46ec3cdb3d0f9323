/*
 * Describes one wash: a document range, its color, and the title and detail shown in its card.
 * Over blends two colors for overlapping washes.
 */
using Avalonia.Media;

namespace Elvoro.AvaloniaUI.Text.Rendering;

public readonly record struct ProseWashSpan(
    int Start,
    int Length,
    Color Color,
    string Title,
    string Detail)
{
    public int End => Start + Length;

    public bool HasDetail => Detail.Length > 0;

    /// <summary>
    /// Source-over blending with straight alpha. For example, red at A 128 over opaque blue gives A
    /// 255, R 128 and B 127.
    /// </summary>
    public static Color Over(Color source, Color destination)
    {
        var sourceAlpha = source.A / 255.0;
        var destinationAlpha = destination.A / 255.0;
        var outAlpha = sourceAlpha + destinationAlpha * (1 - sourceAlpha);

        byte Channel(byte sourceValue, byte destinationValue) =>
            (byte)Math.Round(
                (sourceValue * sourceAlpha + destinationValue * destinationAlpha * (1 - sourceAlpha))
                    / outAlpha);

        // Two fully transparent inputs give transparent, so Channel never divides by zero.
        return outAlpha <= 0
            ? Colors.Transparent
            : Color.FromArgb(
                (byte)Math.Round(outAlpha * 255),
                Channel(source.R, destination.R),
                Channel(source.G, destination.G),
                Channel(source.B, destination.B));
    }
}
