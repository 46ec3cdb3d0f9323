using Elvoro.VisualCore.Color;

namespace Elvoro.AppDomain.Workspace.Support.Properties;

/// <summary>
/// Default colors for newly created project entities.
/// </summary>
public static class WorkspaceDefaultColors
{
    /// <summary>
    /// The rotation used for default new-Focus colors.
    /// </summary>
    public static readonly IReadOnlyList<ItemColor> Rotation = BuildRotation();

    /// <summary>
    /// Gets the default <see cref="ItemColor"/> for the focus at the given index in the collection.
    /// </summary>
    /// <param name="focusCount">The zero-based position of the next Focus to be created.</param>
    /// <returns>A default ItemColor using a fixed rotating color set.</returns>
    public static ItemColor At(int focusCount)
        => Rotation[focusCount % Rotation.Count];

    /// <summary>
    /// Built once on static init; each entry supplies the body fill then the hover highlight, in
    /// rotation order.
    /// </summary>
    private static ItemColor[] BuildRotation()
    {
        var entries = WorkspaceColorRotation.Entries;
        // Assumes WorkspaceColorRotation.Entries is non-empty; an empty list makes At divide by
        // zero.
        var colors = new ItemColor[entries.Count];
        for (var index = 0; index < entries.Count; index++)
        {
            colors[index] = new ItemColor(entries[index].Item1, entries[index].Item2);
        }

        return colors;
    }
}
