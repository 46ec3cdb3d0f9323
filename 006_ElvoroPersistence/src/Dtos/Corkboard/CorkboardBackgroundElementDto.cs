/*
 * Immutable positional record holding one corkboard background element's id, kind, text and
 * integer position and size, with optional styling values that default to null.
 */
using Elvoro.Persistence.Interfaces;

namespace Elvoro.Persistence.Dtos.Corkboard;

public sealed record CorkboardBackgroundElementDto(
    Guid Id,
    string Kind,
    string Text,
    int X,
    int Y,
    int Width,
    int Height,
    string? BodyColor = null,
    string? HighlightColor = null,
    int? FontSize = null,
    bool? Bold = null,
    string? TextAlignment = null,
    bool? Italic = null);
