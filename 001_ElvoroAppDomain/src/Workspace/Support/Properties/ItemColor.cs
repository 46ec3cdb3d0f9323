namespace Elvoro.AppDomain.Workspace.Support.Properties;

/// <summary>
/// Represents a pair of hex-coded colors: the main body fill and the hover highlight variant.
/// </summary>
/// <remarks>
/// <para>
/// Call <see cref="FromHex"/> when the body and hover colors are identical.
/// Assign individual values via the object initializer when they differ.
/// </para>
/// </remarks>
/// <param name="BodyColor">Hex color string for the normal body fill, e.g. <c>#54287F</c>.</param>
/// <param name="Highlight">Hex color string for the hover highlight fill, e.g. <c>#724C9F</c>.</param>
public readonly record struct ItemColor(
    string BodyColor,
    string Highlight)
{
    /// <summary>Creates an <see cref="ItemColor"/> with empty (unconfigured) colors.</summary>
    public ItemColor() : this(string.Empty, string.Empty) { }

    /// <summary>
    /// Creates an <see cref="ItemColor"/> where the body and hover colors are the same.
    /// </summary>
    /// <param name="hex">A hex color string, e.g. <c>#54287F</c>.</param>
    public static ItemColor FromHex(string hex) => new(hex, hex);
}
