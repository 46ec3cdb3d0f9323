/*
 * Init-only trait key record with a name and placeholder text, plus a hierarchy flag that every
 * object initializer must set because it is required.
 */
using System;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Library.Traits;

public sealed class TraitKeyDto : IDto
{
	public Guid Id { get; init; }
	public string Name { get; init; } = string.Empty;
	public string PlaceholderText { get; init; } = string.Empty;
	public required bool IsHierarchy { get; init; }
}
