using System;
using SkiaSharp;
using Elvoro.VisualCore.Color;

namespace Elvoro.Rendering.Canvas.Composition.Messages;

/// <summary>Content update for one item's cached pictures.</summary>
public sealed record ContentUpdateMsg(
    Guid Id,
    SKPicture Picture,
    int Version,
    SKPicture? Text = null,
    SKPicture? SummaryText = null,
    RgbaColor? Outline = null
);
