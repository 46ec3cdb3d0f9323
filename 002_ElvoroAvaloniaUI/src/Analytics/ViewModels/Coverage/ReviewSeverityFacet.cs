namespace Elvoro.AvaloniaUI.Analytics.ViewModels.Coverage;

/// <summary>
/// The review list filter a severity facet chip applies: every finding, or one severity.
/// </summary>
public enum ReviewSeverityFacet
{
    All,
    Critical,
    Caution,
    Informational,
}
