/*
 * Init-only metadata record for a stored image, holding its local path, MIME type, version tag,
 * optional display name and size, a vector flag, its asset kind, alt text and creation time.
 */
using System;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library;

public sealed class ImageAssetDto : IDto
{
	public Guid Id { get; init; }
	public string LocalPath { get; init; } = string.Empty;
	/// <summary>
	/// If these are not set, the record falls back to the generic binary MIME type and version "v1"
	/// rather than empty strings.
	/// </summary>
	public string MimeType { get; init; } = "application/octet-stream";
	public string Version { get; init; } = "v1";
	public string? DisplayName { get; init; }
	public int? Width { get; init; }
	public int? Height { get; init; }
	public bool IsVector { get; init; }
	public AssetKind Kind { get; init; }
	public string? AltText { get; init; }
	public DateTimeOffset CreatedAt { get; init; }
}
