/*
 * Init-only record for an asset explorer folder, holding an id, a display name, the AssetKind it
 * covers, its item references and optional icon settings.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Persistence.Dtos.Shared.Refs;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library;

/// <summary>Explorer folder for one <see cref="AssetKind"/>; ordered membership list.</summary>
public sealed class AssetFolderDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public AssetKind Kind { get; init; }
	/// <summary>
	/// Starts as an empty list rather than null when not set, and entries keep the order they were
	/// stored in.
	/// </summary>
	public List<AssetExploreRefDto> Items { get; init; } = [];
	public string? IconGlyph { get; init; }
	public string? IconWeight { get; init; }
	public string? IconColorHex { get; init; }
	/// <summary>
	/// Each icon field is nullable, so null stands for no value rather than an empty string or
	/// Guid.Empty.
	/// </summary>
	public Guid? IconAssetId { get; init; }
}
