using System.Collections.Generic;

namespace Elvoro.VisualCore.Graph;

/// <summary>A child laid out under its parent spine node.</summary>
/// <param name="Width">Footprint width.</param>
/// <param name="Height">Footprint height.</param>
public readonly record struct WrappedSpineChild(double Width, double Height);

/// <summary>A child spine node together with the children laid out under it.</summary>
public readonly record struct WrappedSpineItem(
    double Width,
    double Height,
    IReadOnlyList<WrappedSpineChild> Children);
