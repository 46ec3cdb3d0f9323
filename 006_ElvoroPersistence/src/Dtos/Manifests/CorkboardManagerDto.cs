/*
 * Init-only corkboard manifest whose snippet ids and connections start as empty lists, plus a
 * theme name, custom colours and background elements that may be null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Elvoro.Persistence.Dtos.Corkboard;
using Elvoro.Persistence.Dtos.Shared;

namespace Elvoro.Persistence.Dtos.Manifests;

public sealed class CorkboardManagerDto
{
    /// <summary>
    /// WhenWritingNull leaves a null value out of the output, and JSON without the key reads back
    /// as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActiveThemeName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ItemColorDto>? CustomColors { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<CorkboardBackgroundElementDto>? BackgroundElements { get; init; }
    
    public List<Guid> SnippetIds { get; init; } = new();
    public List<SnippetConnectionDto> Connections { get; init; } = new();
}
