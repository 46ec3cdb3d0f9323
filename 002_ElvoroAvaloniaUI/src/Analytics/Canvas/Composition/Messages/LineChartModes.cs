namespace Elvoro.AvaloniaUI.Analytics.Canvas.Composition.Messages;

/// <summary>
/// How a line batch marks its series below the line.
/// </summary>
public enum LineMark
{
    /// <summary>Lines and point markers only.</summary>
    None,

    /// <summary>Each series fills the area between its line and the baseline.</summary>
    Area,

    /// <summary>Series stack on one another; each fills the band above the series before it.</summary>
    StackedArea,

    /// <summary>A signed story arc: no line gradient and no gridlines.</summary>
    Arc,
}

/// <summary>
/// The value range a line chart's Y axis spans.
/// </summary>
public enum LineYDomain
{
    /// <summary>From zero up to the largest value.</summary>
    ZeroToMax,

    /// <summary>Symmetric about a drawn zero line, for signed values.</summary>
    SymmetricWithZeroLine,
}

/// <summary>
/// How a line chart annotates its points.
/// </summary>
public enum LineAnnotation
{
    /// <summary>No point annotations.</summary>
    None,

    /// <summary>The hovered point shows its title.</summary>
    HoverTitle,
}
