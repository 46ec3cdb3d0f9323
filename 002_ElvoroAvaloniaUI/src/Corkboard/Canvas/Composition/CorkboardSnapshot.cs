using System;
using SkiaSharp;
using Elvoro.AppDomain.Corkboard;
using Elvoro.Core.Ids;
using Elvoro.VisualCore.Geometry;

namespace Elvoro.AvaloniaUI.Corkboard.Canvas.Composition;

/// <summary>
/// A snippet's placement for the composition layer: its bounds, recorded picture,
/// version, and border/body colors.
/// </summary>
public readonly record struct SnippetPlacement(
    SnippetId Id,
    Rect Bounds,
    SKPicture Picture,
    int Version,
    Avalonia.Media.Color BorderColor,
    Avalonia.Media.Color BodyColor,
    bool IsImage = false);

/// <summary>Background-drawing placement for a non-snippet corkboard material (picture, sticky note, frame).</summary>
public readonly record struct BackgroundElementPlacement(
    Guid Id,
    bool IsFrame,
    string Text,
    Rect Bounds,
    Avalonia.Media.Color StrokeColor,
    Avalonia.Media.Color FillColor,
    Avalonia.Media.Color TextColor,
    int FontSize = 18,
    bool Bold = false,
    CorkboardTextAlignment Alignment = CorkboardTextAlignment.Left,
    bool Italic = false);

/// <summary>A fixed connection line between two endpoint snippets.</summary>
public readonly record struct ConnectionLink(
    SnippetConnectionId Id,
    SnippetId FromId,
    SnippetId ToId,
    Avalonia.Media.Color FromColor,
    Avalonia.Media.Color ToColor);
