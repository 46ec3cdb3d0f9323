/*
 * Internal recycle bin record holding a list of item ids, empty by default, and an Id that starts
 * as Guid.Empty.
 */
using System;
using System.Collections.Generic;
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Manifests;

internal sealed class RecycleBinDto : IDto
{
	public List<Guid> ItemIds { get; init; } = [];

	public Guid Id { get; init; } = Guid.Empty;
}
