/*
 * Holds an item's body and highlight colors and converts between this record and the domain
 * ItemColor, copying both strings field by field.
 */
namespace Elvoro.Persistence.Dtos.Shared;

using Elvoro.AppDomain.Workspace.Support.Properties;

public sealed class ItemColorDto
{
    public string BodyColor { get; init; } = string.Empty;
    public string Highlight { get; init; } = string.Empty;

    public static ItemColorDto From(ItemColor color)
    {
        return new ItemColorDto { BodyColor = color.BodyColor, Highlight = color.Highlight };
    }

    /// <summary>
    /// Passes both strings straight into the ItemColor constructor.
    /// </summary>
    public static ItemColor ToDomain(ItemColorDto dto)
    {
        return new ItemColor(dto.BodyColor, dto.Highlight);
    }
}
