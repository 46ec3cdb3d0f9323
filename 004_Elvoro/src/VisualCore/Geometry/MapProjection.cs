/*
 * Converts between world coordinates and coordinates normalized to an image rectangle, where 0 and
 * 1 are its edges. ToNormalized inverts ToWorld for a rectangle with positive size, and along a
 * zero or negative size it divides by 1 instead.
 */
namespace Elvoro.VisualCore.Geometry;

public static class MapProjection
{
    public static (double X, double Y) ToWorld(double nx, double ny, RectD imageRect)
    {
        return (
            imageRect.X + nx * imageRect.Width,
            imageRect.Y + ny * imageRect.Height);
    }

    public static (double NormalizedX, double NormalizedY) ToNormalized(double worldX, double worldY, RectD imageRect)
    {
        double width = imageRect.Width <= 0 ? 1.0 : imageRect.Width;
        double height = imageRect.Height <= 0 ? 1.0 : imageRect.Height;
        return ((worldX - imageRect.X) / width, (worldY - imageRect.Y) / height);
    }
}
