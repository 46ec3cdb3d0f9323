/*
 * Converts chart values to axis fractions and gives a band's half-width in the same units.
 */
namespace Elvoro.VisualCore.Charts;

public interface IAxisScale
{
    double ToFraction(double value);

    double BandHalfWidthFraction { get; }
}
