using System;
using System.Collections.Generic;
using Elvoro.Rendering.Media.Phosphor;

namespace Elvoro.AvaloniaUI.Shared.Picker;

/// <summary>
/// Grouping node consumed by <see cref="EntityPickerControl"/>: a type name,
/// the entities directly under it and optional nested sub-groups.
///
/// <para>Header display: leave <see cref="HeaderEntity"/> null (the default)
/// and declare a header icon on this group via <see cref="Icon"/> /
/// <see cref="IconWeight"/> / <see cref="IconColorHex"/>. Callers that want
/// the header driven by an entity may instead set
/// <see cref="HeaderEntity"/>.</para>
/// </summary>
public sealed record PickerGroup(
    string TypeName,
    IReadOnlyList<IPickerEntity> Items,
    IReadOnlyList<PickerGroup>? Subgroups = null)
{
    /// <summary>Optional Phosphor glyph for the group header.</summary>
    public string? Icon { get; init; }

    /// <summary>Phosphor weight for the header icon. Defaults to
    /// <see cref="PhosphorWeight.Regular"/>.</summary>
    public PhosphorWeight IconWeight { get; init; } = PhosphorWeight.Regular;

    /// <summary>Optional ARGB hex tint for the header icon.</summary>
    public string? IconColorHex { get; init; }

    /// <summary>True when this group represents a section heading rather
    /// than a plain nested grouping node.</summary>
    public bool IsSection { get; init; }

    /// <summary>True when this group carries nested sub-groups.</summary>
    public bool HasSubgroups => Subgroups is { Count: > 0 };

    /// <summary>Initial expansion state for this group's children. Defaults
    /// to expanded.</summary>
    public bool IsExpanded { get; set; } = true;

    /// <summary>True when this group carries at least one direct entity.</summary>
    public bool HasItems => Items.Count > 0;

    /// <summary>Child node list supplied by the caller. Defaults to an
    /// empty list so callers never have to null-check it.</summary>
    public IReadOnlyList<object> Children { get; init; } = Array.Empty<object>();

    /// <summary>Optional header-entity override. When null, the header is
    /// built from the TypeName and <see cref="Icon"/>.</summary>
    public IPickerEntity? HeaderEntity { get; init; }
}
