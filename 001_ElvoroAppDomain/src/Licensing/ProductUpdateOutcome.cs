namespace Elvoro.AppDomain.Licensing;

/// <summary>
/// User-facing result of comparing the running version against the latest published product release.
/// Advisory only — never gates a launch.
/// </summary>
public enum ProductUpdateOutcome
{
    Current,
    UpdateAvailable,
    MajorUpgradeAvailable,
    /// <summary>
    /// Unavailable means the check could not run; being advisory only, it never blocks startup.
    /// </summary>
    Unavailable,
}
