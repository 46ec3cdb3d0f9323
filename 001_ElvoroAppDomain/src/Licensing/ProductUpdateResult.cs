namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// Edition major and version are null unless the outcome carries release details.
/// </summary>
public sealed record ProductUpdateResult(
    ProductUpdateOutcome Outcome,
    int? CurrentEditionMajor = null,
    string? CurrentVersion = null);
