using System;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Beats;

/// <summary>
/// A marker's icon is either a glyph (with weight and colour) or an asset id, never both; the
/// serializer rejects a record that carries both.
/// </summary>
public sealed class MarkerDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public string ColorHex { get; init; } = string.Empty;
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	public Guid? IconAssetId { get; init; }
}
