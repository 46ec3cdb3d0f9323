namespace Elvoro.AppDomain.Import;

/// <summary>
/// Scenes read from a manuscript source, together with the number of tables
/// that were skipped while reading it.
/// </summary>
public sealed record ManuscriptImportReadResult(
    System.Collections.Generic.IReadOnlyList<ManuscriptImportScene> Scenes,
    int SkippedTableCount)
{
    /// <summary>
    /// Creates a result for complete conversions with no skipped source objects.
    /// </summary>
    public static ManuscriptImportReadResult Complete(
        System.Collections.Generic.IReadOnlyList<ManuscriptImportScene> scenes)
    {
        // A null list is rejected here so that callers never see a result whose Scenes is null.
        ArgumentNullException.ThrowIfNull(scenes);
        // Zero skipped tables, because this factory is only for sources that convert completely.
        return new(scenes, 0);
    }
}
