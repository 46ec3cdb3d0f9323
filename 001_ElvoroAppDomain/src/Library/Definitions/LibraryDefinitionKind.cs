namespace Elvoro.AppDomain.Library.Definitions;

/// <summary>
/// Closed discriminator for the three parameter-definition kinds. Covers compartments and
/// creation only in this step; primitive-specific behaviors (anchor target, scale) live on
/// the concrete definition types, not here.
/// </summary>
public enum LibraryDefinitionKind
{
    /// <summary>
    /// Closed set of three; adding a kind means updating every switch that creates or files
    /// definitions.
    /// </summary>
    Metric,
    Marker,
    Outcome
}
