namespace Elvoro.Persistence.Sqlite;

/// <summary>
/// Stable per-store identity.
/// </summary>
public readonly record struct StoreInstanceId(Guid Value)
{
    /// <summary>
    /// Each call yields a fresh random identity. It is not derived from content, so two stores with
    /// equal contents still differ.
    /// </summary>
    public static StoreInstanceId New() => new(Guid.NewGuid());
}
