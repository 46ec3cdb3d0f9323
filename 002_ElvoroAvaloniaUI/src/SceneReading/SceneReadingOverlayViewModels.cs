/*
 * Read-only scene tag presentation types: a group pairs a type name with its tags, and each tag
 * record carries its id, names, colour hex and optional icon.
 */
using System;
using System.Collections.Generic;
using Elvoro.AppDomain.GlobalSupport.Structures;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.SceneReading;

public sealed class SceneTagGroupReadPresentation : ISceneTagGroupReadPresentation
{
    public SceneTagGroupReadPresentation(string typeName, IEnumerable<ISceneTagReadPresentation> tags)
    {
        TypeName = typeName;
        Tags = tags;
    }

    public string TypeName { get; }

    public IEnumerable<ISceneTagReadPresentation> Tags { get; }
}

/// <summary>
/// Icon image and glyph both default to null and the weight to Fill, so a tag can be built with no
/// icon.
/// </summary>
public sealed record SceneTagReadPresentation(
    Guid TagId,
    string TypeName,
    string Name,
    string ColorHex,
    ImageAsset? IconImage = null,
    string? IconGlyph = null,
    PhosphorWeight IconWeight = PhosphorWeight.Fill) : ISceneTagReadPresentation;
